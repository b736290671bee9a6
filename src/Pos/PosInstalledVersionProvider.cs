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

    /// <summary>
    /// Windows Installer products are tried first; the service registry is the fallback when no
    /// product matches.
    /// </summary>
    public PosInstallationInfo GetInstalled()
    {
      foreach (Guid productCode in this.GetPosProductCodes())
      {
        PosInstallationInfo posInstallationInfo = this.TryGetInstalled(productCode);
        if (posInstallationInfo != null)
          return posInstallationInfo;
      }
      this.logger.LogInformation("No matching Pos installation was found via Windows Installer. upgradeCode={UpgradeCode}.", (object) "90380b68-1490-479a-b53b-28b12d3b0531");
      return this.TryGetFromServicesRegistry();
    }

    private Guid[] GetPosProductCodes()
    {
      try
      {
        return MsiApi.GetRelatedProducts(Guid.Parse("90380b68-1490-479a-b53b-28b12d3b0531")).ToArray<Guid>();
      }
      catch (Win32Exception ex)
      {
        this.logger.LogWarning((Exception) ex, "Failed to enumerate Windows Installer products by UpgradeCode. upgradeCode={UpgradeCode}.", (object) "90380b68-1490-479a-b53b-28b12d3b0531");
        return Array.Empty<Guid>();
      }
    }

    private PosInstallationInfo TryGetInstalled(Guid productCode)
    {
      string msiProperty1 = this.TryGetMsiProperty(productCode, "VersionString");
      if (msiProperty1 != null)
      {
        string msiProperty2 = this.TryGetMsiProperty(productCode, "Publisher");
        Version result;
        // A product is used only when both properties are readable and the version string parses.
        if (msiProperty2 != null && System.Version.TryParse(msiProperty1, out result))
        {
          // A publisher with no brand profile stops detection for this product, so the next
          // product code is tried.
          BrandProfile brandProfile = this.brandFactory.TryGetByPublisher(msiProperty2);
          if (brandProfile == null)
          {
            this.logger.LogWarning("MSI product rejected: unrecognized Publisher. productCode={ProductCode}, publisher={Publisher}.", (object) productCode, (object) msiProperty2);
            return (PosInstallationInfo) null;
          }
          return new PosInstallationInfo(brandProfile.Brand, result, brandProfile.ServiceName);
        }
      }
      return (PosInstallationInfo) null;
    }

    private string TryGetMsiProperty(Guid productCode, string property)
    {
      try
      {
        return MsiApi.GetInfo(productCode, property);
      }
      catch (Win32Exception ex)
      {
        this.logger.LogError((Exception) ex, "Failed to read MSI property. productCode={ProductCode}, property={Property}.", (object) productCode, (object) property);
        return (string) null;
      }
    }

    private PosInstallationInfo TryGetFromServicesRegistry()
    {
      // Brands are tried in enum declaration order, and the first one whose service executable has
      // a parseable version is returned.
      foreach (Brand brand in (Brand[]) Enum.GetValues(typeof (Brand)))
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
              if ((object) fileVersion != null)
                return new PosInstallationInfo(brand, fileVersion, brandProfile.ServiceName);
            }
          }
        }
        catch (Exception ex)
        {
          this.logger.LogWarning(ex, "Failed to detect Pos installation via the service registry. brand={Brand}.", (object) brand);
        }
      }
      return (PosInstallationInfo) null;
    }

    private string GetServiceHostExecutablePath(string serviceName)
    {
      using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName))
      {
        string str = registryKey?.GetValue("ImagePath") as string;
        if (string.IsNullOrWhiteSpace(str))
        {
          this.logger.LogInformation("Service ImagePath is missing. service=" + serviceName + ".");
          return (string) null;
        }
        string executablePath = PosInstalledVersionProvider.ExtractExecutablePath(str);
        this.logger.LogInformation("Service host path resolved: service=" + serviceName + ", path=" + executablePath + ".");
        return executablePath;
      }
    }

    /// <summary>
    /// A quoted ImagePath returns the text inside the first pair of quotes; an unquoted one is
    /// returned whole, arguments included.
    /// </summary>
    private static string ExtractExecutablePath(string imagePath)
    {
      string str = (imagePath ?? string.Empty).Trim();
      if (!str.StartsWith("\"", StringComparison.Ordinal))
        return str;
      int num = str.IndexOf('"', 1);
      // With no closing quote the trimmed text is returned unchanged.
      return num <= 0 ? str : str.Substring(1, num - 1);
    }

    private Version GetFileVersion(string exePath)
    {
      try
      {
        string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileVersion;
        Version result;
        return !string.IsNullOrWhiteSpace(fileVersion) && System.Version.TryParse(fileVersion, out result) ? result : (Version) null;
      }
      catch (Exception ex)
      {
        this.logger.LogError(ex, "Failed to read host FileVersion. path={ExePath}.", (object) exePath);
        return (Version) null;
      }
    }
  }
}
