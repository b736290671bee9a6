/*
 * Reports what POS installation is present on this machine.
 */
namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
    public interface IPosInstalledVersionProvider
    {
        PosInstallationInfo GetInstalled();
    }
}
