/*
 * Builds the installer download URL by binding the GlobalConst path template to the main server
 * address, which is read from the endpoint provider on every call rather than cached here.
 */
using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.EntityStorage;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
  public class InstallerUrlProvider
  {
    private IBizEndpointProvider bizEndpointProvider;
    private ILogger<InstallerUrlProvider> logger;

    public InstallerUrlProvider(IBizEndpointProvider bizEndpointProvider, ILogger<InstallerUrlProvider> logger)
    {
      this.bizEndpointProvider = bizEndpointProvider;
      this.logger = logger;
    }

    public Uri GetInstallerUrl()
    {
      Uri mainServerAddress = this.bizEndpointProvider.GetMainServerAddress();
      UriTemplate uriTemplate = new UriTemplate(GlobalConst.InstallerUrlPathTemplate);
      // The server address serves as the template's base URI, and no positional values are
      // supplied.
      Uri installerUrl = uriTemplate.BindByPosition(mainServerAddress);
      this.logger.LogInformation("GetInstallerUrl: result={Result}.", installerUrl);
      return installerUrl;
    }
  }
}
