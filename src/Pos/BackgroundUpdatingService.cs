/*
 * Calls the update service repeatedly until it reports success or cancellation is requested,
 * waiting until the next local midnight after each failed attempt.
 */
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;

public class BackgroundUpdatingService(
    IPosUpdateService posUpdateService,
    ILogger<BackgroundUpdatingService> logger,
    ITimeService timeService)
{
    public async Task RunAsync(CancellationToken token)
    {
        logger.LogInformation("Background service started.");

        try
        {
            // Cancellation is only checked before each attempt, so a successful update ends the
            // loop at once.
            while (!token.IsCancellationRequested && !await posUpdateService.CheckAndUpdateIfNeededAsync(token))
            {
                // At 15:30 local time this is the time left until local midnight, about 8.5 hours.
                var retryDelay = timeService.UtcNow.ToLocalTime().Date.AddDays(1).ToUniversalTime() - timeService.UtcNow;
                logger.LogWarning("Update attempt failed, retrying in {Delay}.", retryDelay);

                await timeService.DelayAsync(retryDelay, token);
            }
        }
        catch (TaskCanceledException)
        {
            // normal shutdown
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unhandled error in background service.");
        }

        logger.LogInformation("Background service finished.");
    }
}
