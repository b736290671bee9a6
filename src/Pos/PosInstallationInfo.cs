/*
 * Immutable result of POS detection: the brand, the parsed version and the brand profile's service
 * name, all set once in the constructor.
 */
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
  public sealed class PosInstallationInfo
  {
    public PosInstallationInfo(Brand brand, System.Version version, string serviceName)
    {
      this.Brand = brand;
      this.Version = version;
      this.ServiceName = serviceName;
    }

    public Brand Brand { get; }

    public System.Version Version { get; }

    public string ServiceName { get; }
  }
}
