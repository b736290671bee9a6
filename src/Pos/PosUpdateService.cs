/*
 * Checks the installed POS version and, if it falls inside the configured GlobalConst range,
 * downloads and runs the installer. It fetches the expected installer signature and update time,
 * prepares the installer, then waits until that time of day if it is still ahead today. After the
 * wait it fetches the signature again and re-prepares the installer before handing it to the
 * update executor. Returns true when nothing needs doing or the wait is cancelled. Returns false
 * when data is missing, preparation fails, the time window was missed or the installer fails.
 * After success it logs the new version and deletes the installer temp folder.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Models;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
  public class PosUpdateService : IPosUpdateService
  {
    /// <summary>
    /// How far past today's scheduled time an update may still start. Later than this, it runs only
    /// on the day's first run.
    /// </summary>
    private static readonly TimeSpan AcceptableDelay = TimeSpan.FromMinutes(30.0);
    private ILogger<PosUpdateService> logger;
    private IHostContext hostContext;
    private IUpdateExecutor updateExecutor;
    private InstallerUrlProvider installerUrlProvider;
    private IInstallerDownloader installerDownloader;
    private IBizClient bizClient;
    private IPosInstalledVersionProvider posInstalledVersionProvider;
    private ITimeService timeService;

    public PosUpdateService(
      ILogger<PosUpdateService> logger,
      IHostContext hostContext,
      IUpdateExecutor updateExecutor,
      InstallerUrlProvider installerUrlProvider,
      IInstallerDownloader installerDownloader,
      IBizClient bizClient,
      IPosInstalledVersionProvider posInstalledVersionProvider,
      ITimeService timeService)
    {
      this.logger = logger;
      this.hostContext = hostContext;
      this.updateExecutor = updateExecutor;
      this.installerUrlProvider = installerUrlProvider;
      this.installerDownloader = installerDownloader;
      this.bizClient = bizClient;
      this.posInstalledVersionProvider = posInstalledVersionProvider;
      this.timeService = timeService;
    }

    public async Task<bool> CheckAndUpdateIfNeededAsync(
      CancellationToken cancellationToken = default)
    {
      this.logger.LogInformation("Searching installed Pos.");
      PosInstallationInfo posInfo = this.posInstalledVersionProvider.GetInstalled();
      if (posInfo == null)
      {
        this.logger.LogInformation("Installed Pos not found, exiting.");
        // No installation counts as success with nothing to do.
        return true;
      }
      // Only versions inside the range are updated. Anything outside it returns true.
      if (!IsInBlacklist(posInfo.Version))
      {
        this.logger.LogInformation("Pos version {Version} is out of range, exiting.", posInfo.Version);
        return true;
      }
      this.logger.LogInformation("Pos version {Version} is in blacklist range, updating.", posInfo.Version);
      Uri installerUrl = this.installerUrlProvider.GetInstallerUrl();
      this.logger.LogInformation("Installer URL resolved: {InstallerUrl}.", installerUrl);
      this.logger.LogInformation("Requesting installer signature and update time.");
      PosUpdateInfo updateInfo = await this.bizClient.GetPosUpdateInfoAsync(cancellationToken);
      if (updateInfo == null)
      {
        this.logger.LogWarning("Unable to get update info.");
        return false;
      }
      string installerSignature = updateInfo.Signature;
      DateTime utcTimeToUpdate = updateInfo.UtcTimeToUpdate;
      // Passing null lets the downloader use its default installer path.
      string installerPath = await this.installerDownloader.PrepareInstallerAsync(installerUrl, installerSignature, null, cancellationToken);
      if (installerPath == null)
        return false;
      DateTime utcNow = this.timeService.UtcNow;
      // Only the local time of day of UtcTimeToUpdate is used, applied to today's local date; its
      // date part is ignored. If that time is 03:00 local and it is now 01:00, delay is 2 h. At
      // 03:20 the delay is -20 min and the update runs now. At 04:00 it is -1 h, and the update is
      // skipped unless this is the first run today.
      DateTime localToday = utcNow.ToLocalTime().Date;
      TimeSpan timeOfDay = utcTimeToUpdate.ToLocalTime().TimeOfDay;
      TimeSpan delay = (localToday + timeOfDay).ToUniversalTime() - utcNow;
      if (delay > TimeSpan.Zero)
      {
        this.logger.LogInformation("Update scheduled: utcTimeToUpdate={UtcTimeToUpdate:O}, delay={Delay}.", utcTimeToUpdate, delay);
        try
        {
          // Cancellation during the wait returns true, not false.
          await this.timeService.DelayAsync(delay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
          this.logger.LogInformation("Scheduled update cancelled.");
          return true;
        }
        // After the wait only the signature is refreshed; the delay is not recomputed.
        // Re-preparing at the same path reuses the file if it still matches, and downloads again
        // otherwise.
        PosUpdateInfo refreshedUpdateInfo = await this.bizClient.GetPosUpdateInfoAsync(cancellationToken);
        if (refreshedUpdateInfo == null)
        {
          this.logger.LogWarning("Failed to refresh PosUpdateInfo after delay.");
          return false;
        }
        installerSignature = refreshedUpdateInfo.Signature;
        installerPath = await this.installerDownloader.PrepareInstallerAsync(installerUrl, installerSignature, installerPath, cancellationToken);
        if (installerPath == null)
          return false;
      }
      else if (delay < -AcceptableDelay && !this.hostContext.IsFirstRunToday)
      {
        return false;
      }
      this.logger.LogInformation("Starting installer execution.");
      bool updateSucceeded = await this.updateExecutor.ExecutePreparedInstallerAsync(installerPath, installerSignature, GlobalConst.PosInstallerArguments, cancellationToken);
      this.logger.LogInformation("Update executor completed: success={Success}.", updateSucceeded);
      if (updateSucceeded)
      {
        // Re-reading the version only produces logs and does not change the result. Temp files are
        // deleted only after success, so a failed run keeps the download for the next attempt.
        this.LogInstalledVersionAfterUpdate(posInfo.Version);
        this.installerDownloader.DeleteInstallerFiles();
        this.logger.LogInformation("Update completed successfully.");
      }
      return updateSucceeded;
    }

    private void LogInstalledVersionAfterUpdate(Version versionBeforeUpdate)
    {
      try
      {
        PosInstallationInfo posInstallationInfo = this.posInstalledVersionProvider.GetInstalled();
        if (posInstallationInfo == null)
        {
          this.logger.LogWarning("Pos not detected after successful update; version before update was {Version}.", versionBeforeUpdate);
        }
        else
        {
          Version version = posInstallationInfo.Version;
          // System.Version overloads ==, so this compares version values.
          if (version == versionBeforeUpdate)
            this.logger.LogWarning("Pos version did not change after update: version={Version}.", version);
          else
            this.logger.LogInformation("Pos updated: previousVersion={PreviousVersion}, newVersion={NewVersion}.", versionBeforeUpdate, version);
        }
      }
      catch (Exception ex)
      {
        this.logger.LogWarning(ex, "Failed to re-read Pos version after successful update.");
      }
    }

    private static bool IsInBlacklist(Version version)
    {
      // Both bounds are inclusive.
      return version >= GlobalConst.AppDomainVersionRangeMin && version <= GlobalConst.AppDomainVersionRangeMax;
    }
  }
}
