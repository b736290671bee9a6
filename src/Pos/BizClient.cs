using System.Text.Json;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Models;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.EntityStorage;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;

/// <summary>
/// Fetches the POS update info for the current CRM id from the main server; every failure path
/// (HTTP error status, empty or unparsable body, missing update time, exception) is logged and
/// turned into null, so callers need only a null check.
/// </summary>
public sealed class BizClient :IBizClient
{
    private readonly ILogger<BizClient> logger;
    private readonly IHostContext hostContext;
    private readonly IBizEndpointProvider bizEndpointProvider;
    private readonly HttpClient httpClient;

    public BizClient(
        ILogger<BizClient> logger,
        HttpMessageHandler httpMessageHandler,
        IHostContext hostContext,
        IBizEndpointProvider bizEndpointProvider)
    {
        this.logger = logger;
        this.hostContext = hostContext;
        this.bizEndpointProvider = bizEndpointProvider;
        // The client is built over the injected handler, so every request goes through whatever
        // pipeline that handler provides.
        this.httpClient = new HttpClient(httpMessageHandler);
    }

    public async Task<PosUpdateInfo?> GetPosUpdateInfoAsync(CancellationToken cancellationToken)
    {
        var baseAddress = bizEndpointProvider.GetMainServerAddress();
        var crmId = hostContext.CrmId;
        // The template's variables are bound in order: the server address first, then the CRM id
        // as a string.
        var updateUrl = new UriTemplate(GlobalConst.GetPosUpdateInfoMethodTemplate)
            .BindByPosition(baseAddress, crmId.ToString());

        logger.LogInformation(
            "Requesting PosUpdateInfo: URL={Url}, crmId={CrmId}",
            updateUrl,
            crmId);

        try
        {
            using var response = await httpClient.GetAsync(updateUrl, cancellationToken);
            // The body is read as bytes and decoded as UTF-8 once, so the same text can be logged
            // and parsed on both the success and error paths.
            var responseBody = await response.Content.ReadAsByteArrayAsync();
            var utf8Str = System.Text.Encoding.UTF8.GetString(responseBody);
            logger.LogInformation("PosUpdateInfo response: {Json}", utf8Str);

            if (!response.IsSuccessStatusCode)
            {
                logger.LogError(
                    "PosUpdateInfo returned HTTP {StatusCode}: {Url}, body={Json}",
                    (int)response.StatusCode,
                    updateUrl,
                    utf8Str);

                // Parsing the error body only enriches the log; a malformed body adds a warning,
                // and the method still returns null.
                try
                {
                    var error = JsonSerializer.Deserialize<PosUpdateError>(utf8Str);
                    if (error != null)
                    {
                        logger.LogError(
                            "PosUpdateInfo error: errorCode={ErrorCode}, message={Message}, description={Description}, httpStatusCode={HttpStatusCode}, isIntegrationError={IsIntegrationError}",
                            error.ErrorCode,
                            error.Message,
                            error.Description,
                            error.HttpStatusCode,
                            error.IsIntegrationError);
                    }
                }
                catch (Exception parseEx)
                {
                    logger.LogWarning(parseEx, "PosUpdateInfo error JSON parse failed: {Json}", utf8Str);
                }

                return null;
            }

            // A JSON body of literal null yields null here, while malformed JSON throws and is
            // handled by the outer catch.
            var updateInfo = JsonSerializer.Deserialize<PosUpdateInfo>(utf8Str);
            if (updateInfo == null)
            {
                return null;
            }

            // An update time still at its default value means the JSON carried none, so the info
            // is rejected as unusable.
            if (updateInfo.UtcTimeToUpdate == default)
            {
                logger.LogWarning(
                    "PosUpdateInfo is missing utcTimeToUpdate: {Url}, body={Json}",
                    updateUrl,
                    utf8Str);
                return null;
            }

            logger.LogInformation(
                "PosUpdateInfo accepted: signature={Signature}, utcTimeToUpdate={UtcTimeToUpdate}.",
                updateInfo.Signature,
                updateInfo.UtcTimeToUpdate);

            return updateInfo;
        }
        catch (Exception ex)
        {
            // This also catches cancellation, because OperationCanceledException derives from
            // Exception, so a cancelled call returns null instead of throwing.
            logger.LogError(ex, "PosUpdateInfo request failed: {Url}", updateUrl);
            return null;
        }
    }
}
