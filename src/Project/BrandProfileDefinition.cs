/*
 * Fixed values for one brand, where Publisher is used only for matching and is not carried into
 * BrandProfile.
 */
namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    public sealed record BrandProfileDefinition(
        Brand Brand,
        string Publisher,
        string BrandFolder,
        string ServiceName,
        string HostExeName,
        string BizFallbackUri
    );
}
