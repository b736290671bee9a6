/*
 * Turns the Troubleshooter's RunApplicationResult into a bool. The result is true only for
 * Success; any other result, or any exception including cancellation, gives false and one error
 * log entry. The client call blocks, so it runs on the thread pool to keep the awaiting caller
 * free.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
    /// <summary>
    /// Has the Troubleshooter service run the installer, since the front lacks the rights to.
    /// </summary>
    public sealed class UpdateExecutor : IUpdateExecutor
    {
        private readonly ITroubleshooterClient troubleshooterClient;
        private readonly ILogger<UpdateExecutor> logger;

        public UpdateExecutor(ITroubleshooterClient troubleshooterClient, ILogger<UpdateExecutor> logger)
        {
            this.troubleshooterClient = troubleshooterClient;
            this.logger = logger;
        }

        public async Task<bool> ExecutePreparedInstallerAsync(string installerPath, string signature, string arguments, CancellationToken cancellationToken)
        {
            try
            {
                // The parameters arrive as path, signature, arguments and are passed on in the
                // client's order: path, arguments, signature. The token only stops the call from
                // starting; a cancelled token makes Task.Run throw, and the catch turns that into
                // false. Once started, the call runs until the Troubleshooter answers.
                RunApplicationResult result = await Task.Run(() => troubleshooterClient.RunApplication(installerPath, arguments, signature), cancellationToken);
                if (result.ExecutionResult == RunApplicationResult.ExecuteApplicationResult.Success)
                {
                    return true;
                }

                // Every non-Success result ends here, with its exit code logged beside it.
                logger.LogError("Troubleshooter did not run the installer: result={ExecutionResult}, exitCode={ExitCode}.", result.ExecutionResult, result.ExitCode);
                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Troubleshooter call failed: installerPath={InstallerPath}.", installerPath);
                return false;
            }
        }
    }
}
