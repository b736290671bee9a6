namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    /// <summary>
    /// The service-registry fallback tries brands in declaration order.
    /// </summary>
    public enum Brand
    {
        Braratro,
        Talrodex
    }
}
