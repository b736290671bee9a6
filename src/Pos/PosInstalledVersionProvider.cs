/*
 * Finds the installed POS and its version in two stages. It first asks Windows Installer for
 * products related to the POS upgrade code and takes the first whose VersionString parses and
 * whose Publisher matches a known brand profile. If none qualifies, it goes through every Brand
 * value, reads that brand service's ImagePath from the registry, extracts the executable path and
 * reads its file version. Lookup errors of the caught kinds are logged and treated as not found.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Brarovo.Deployment;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
  public class PosInstalledVersionProvider : IPosInstalledVersionProvider
  {
    private BrandProfileFactory brandFactory;
    private ILogger<PosInstalledVersionProvider> logger;

    public PosInstalledVersionProvider(
      BrandProfileFactory brandFactory,
      ILogger<PosInstalledVersionProvider> logger)
    {
      this.brandFactory = brandFactory;
      this.logger = logger;
    }

    public PosInstallationInfo GetInstalled()
    {
      // Product codes are checked in enumeration order and the first valid one wins. The registry
      // fallback runs only when none qualifies.
      foreach (Guid productCode in this.GetPosProductCodes())
      {
        PosInstallationInfo posInstallationInfo = this.TryGetInstalled(productCode);
        if (posInstallationInfo != null)
          return posInstallationInfo;
      }
      this.logger.LogInformation("No matching Pos installation was found via Windows Installer. upgradeCode={UpgradeCode}.", GlobalConst.PosMsiUpgradeCode);
      return this.TryGetFromServicesRegistry();
    }

    private Guid[] GetPosProductCodes()
    {
      try
      {
        return MsiApi.GetRelatedProducts(Guid.Parse(GlobalConst.PosMsiUpgradeCode)).ToArray();
      }
      catch (Win32Exception ex)
      {
        this.logger.LogWarning(ex, "Failed to enumerate Windows Installer products by UpgradeCode. upgradeCode={UpgradeCode}.", GlobalConst.PosMsiUpgradeCode);
        // An enumeration failure yields no products, so detection falls back to the services
        // registry.
        return Array.Empty<Guid>();
      }
    }

    private PosInstallationInfo TryGetInstalled(Guid productCode)
    {
      // A product is skipped if VersionString or Publisher is missing or the version does not
      // parse. Brand and service name come from the profile matched by Publisher, not from MSI
      // data.
      string versionString = this.TryGetMsiProperty(productCode, "VersionString");
      if (versionString != null)
      {
        string publisher = this.TryGetMsiProperty(productCode, "Publisher");
        Version version;
        if (publisher != null && System.Version.TryParse(versionString, out version))
        {
          BrandProfile brandProfile = this.brandFactory.TryGetByPublisher(publisher);
          if (brandProfile == null)
          {
            this.logger.LogWarning("MSI product rejected: unrecognized Publisher. productCode={ProductCode}, publisher={Publisher}.", productCode, publisher);
            return null;
          }
          return new PosInstallationInfo(brandProfile.Brand, version, brandProfile.ServiceName);
        }
      }
      return null;
    }

    private string TryGetMsiProperty(Guid productCode, string property)
    {
      try
      {
        return MsiApi.GetInfo(productCode, property);
      }
      catch (Win32Exception ex)
      {
        this.logger.LogError(ex, "Failed to read MSI property. productCode={ProductCode}, property={Property}.", productCode, property);
        return null;
      }
    }

    private PosInstallationInfo TryGetFromServicesRegistry()
    {
      // Brands are tried in enum order. An exception for one brand is logged and the next brand is
      // tried.
      foreach (Brand brand in Enum.GetValues(typeof (Brand)))
      {
        try
        {
          BrandProfile brandProfile = this.brandFactory.TryGet(brand);
          if (brandProfile != null)
          {
            string hostExecutablePath = this.GetServiceHostExecutablePath(brandProfile.ServiceName);
            if (hostExecutablePath != null)
            {
              Version fileVersion = this.GetFileVersion(hostExecutablePath);
              if (fileVersion != null)
                return new PosInstallationInfo(brand, fileVersion, brandProfile.ServiceName);
            }
          }
        }
        catch (Exception ex)
        {
          this.logger.LogWarning(ex, "Failed to detect Pos installation via the service registry. brand={Brand}.", brand);
        }
      }
      return null;
    }

    private string GetServiceHostExecutablePath(string serviceName)
    {
      // The key is HKLM\SYSTEM\CurrentControlSet\Services\<serviceName>. A missing key leaves
      // imagePath null, so it is logged and null is returned.
      using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName))
      {
        string imagePath = registryKey?.GetValue("ImagePath") as string;
        if (string.IsNullOrWhiteSpace(imagePath))
        {
          this.logger.LogInformation("Service ImagePath is missing. service=" + serviceName + ".");
          return null;
        }
        string executablePath = ExtractExecutablePath(imagePath);
        this.logger.LogInformation("Service host path resolved: service=" + serviceName + ", path=" + executablePath + ".");
        return executablePath;
      }
    }

    /// <summary>
    /// A quoted path returns the text between the first pair of quotes: "C:\A b\h.exe" /run gives
    /// C:\A b\h.exe. An unquoted ImagePath is returned whole after trimming, including any
    /// arguments. A missing closing quote returns the trimmed string unchanged.
    /// </summary>
    private static string ExtractExecutablePath(string imagePath)
    {
      string trimmedPath = (imagePath ?? string.Empty).Trim();
      if (!trimmedPath.StartsWith("\"", StringComparison.Ordinal))
        return trimmedPath;
      int closingQuoteIndex = trimmedPath.IndexOf('"', 1);
      return closingQuoteIndex <= 0 ? trimmedPath : trimmedPath.Substring(1, closingQuoteIndex - 1);
    }

    private Version GetFileVersion(string exePath)
    {
      try
      {
        string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileVersion;
        Version version;
        return !string.IsNullOrWhiteSpace(fileVersion) && System.Version.TryParse(fileVersion, out version) ? version : null;
      }
      catch (Exception ex)
      {
        // A missing or unreadable file ends here and gives null.
        this.logger.LogError(ex, "Failed to read host FileVersion. path={ExePath}.", exePath);
        return null;
      }
    }
  }
}
