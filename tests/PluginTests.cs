/*
 * Runs the plug-in end to end through the host: loading it starts a background check, and each
 * test waits on the host's shutdown event or on log lines to see how the check ended. The cases
 * are no POS installed, an undefined CRM id, a blacklisted POS whose update is downloaded and
 * handed to a troubleshooter hosted over WCF, and a dispose during the wait for a scheduled update
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;
using Xunit;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    /// <summary>
    /// The jobs as the host runs them: the host stand-in loads the plug-in, which does the rest.
    /// </summary>
    public class PluginTests : TestBase
    {
        private const int BizPort = 18780;
        /// <summary>
        /// The system temp folder where the plug-in keeps the installer.
        /// </summary>
        private static readonly string HostTempRoot = Path.Combine(Path.GetTempPath(), "Talrodex", GlobalConst.TempPluginFolder);

        public PluginTests()
        {
            // Each test starts with the folder deleted, so an installer left by an earlier test
            // cannot be reused without a download.
            if (Directory.Exists(HostTempRoot))
            {
                Directory.Delete(HostTempRoot, true);
            }
        }

        [Fact]
        public void Start_NoPosInstalled_CheckEndsAndHostIsAskedToShutDown()
        {
            using (IFrontPlugin plugin = Host.LoadPlugin())
            {
                // With no POS registered, the check ends and asks the host to shut down; the
                // bounded wait makes a hang fail instead of blocking.
                Assert.True(Host.ShutdownRequested.Wait(TimeSpan.FromSeconds(30)));
            }

            Assert.Contains("Installed Pos not found, exiting.", LogText);
        }

        [Fact]
        public void Start_CrmIdUndefined_LogsFailureAndHostIsAskedToShutDown()
        {
            // A host with a null CRM id, built here because the base class's host has one.
            var host = new FrontHost.FrontHost(null, Path.Combine(Folder, "Configs"), Path.Combine(Folder, "Data"), Log);

            host.LoadPlugin().Dispose();

            // Checked without waiting: the failure must have set the event by the time Dispose
            // returns.
            Assert.True(host.ShutdownRequested.IsSet);
            Assert.Contains("ERROR Failed to initialize plugin." + Environment.NewLine + "System.InvalidOperationException: CrmId is undefined.", LogText);
        }

        [Fact]
        public void Start_BlacklistedPos_DownloadsAndInstallsUpdateThenAsksHostToShutDown()
        {
            // The troubleshooter answers Success, so the installer run counts as completed.
            var troubleshooter = new FakeTroubleshooter(RunApplicationResult.ExecuteApplicationResult.Success);
            using (ServiceHost troubleshooterHost = HostTroubleshooter(troubleshooter))
            using (StartPosAndBizServer(DateTime.UtcNow))
            using (IFrontPlugin plugin = Host.LoadPlugin())
            {
                // LogText is the assertion's message, so a timeout shows what the plug-in logged.
                Assert.True(Host.ShutdownRequested.Wait(TimeSpan.FromMinutes(1)), LogText);
            }

            string installerPath = Path.Combine(HostTempRoot, GlobalConst.InstallerFileName);
            // The single call holds the installer path in the host temp root, the quiet arguments
            // and a 64 hex digit signature; the doubled braces in the interpolated string yield
            // the regex quantifier {64}.
            Assert.Matches($"^{installerPath} /quiet /norestart [0-9a-f]{{64}}$", troubleshooter.Calls.Single());
            // After success the whole temp root is removed, not only the installer.
            Assert.False(Directory.Exists(HostTempRoot));
            Assert.Contains("Update completed successfully.", LogText);
        }

        [Fact]
        public void Dispose_WhileWaitingForUpdateTime_CancelsCheckWithoutShutdown()
        {
            // The update time is a minute ahead, so the check schedules the update and waits
            // instead of installing.
            using (StartPosAndBizServer(DateTime.UtcNow.AddMinutes(1)))
            {
                IFrontPlugin plugin = Host.LoadPlugin();
                // The plug-in is disposed only once the schedule is logged, so the cancellation
                // lands on that wait.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => LogText.Contains("Update scheduled"), TimeSpan.FromSeconds(30)), LogText);

                plugin.Dispose();
            }

            // A cancelled wait must not ask the host to shut down, and the service's finish line
            // must be the last thing logged.
            Assert.False(Host.ShutdownRequested.IsSet);
            Assert.Contains("Scheduled update cancelled.", LogText);
            Assert.EndsWith("INFO Background service finished." + Environment.NewLine, LogText);
        }

        internal static ServiceHost HostTroubleshooter(FakeTroubleshooter troubleshooter)
        {
            // Hosts the given object at the address the WCF client dials; ServiceHost accepts a
            // singleton instance only with InstanceContextMode.Single, which FakeTroubleshooter
            // declares, so one object keeps every call for the test to read.
            var host = new ServiceHost(troubleshooter, new Uri(WcfTroubleshooterClient.TroubleshooterAddress));
            // An empty relative address puts the endpoint at the base address itself.
            host.AddServiceEndpoint(typeof(ITroubleshooterService), new BasicHttpBinding(), string.Empty);
            host.Open();
            return host;
        }

        /// <summary>
        /// A POS 9.3.0 service, the entities database naming the Biz server stand-in, and that
        /// server serving the signed PE as the installer.
        /// </summary>
        private BizServer.BizServer StartPosAndBizServer(DateTime utcTimeToUpdate)
        {
            // The quoted image path points the installed-version lookup at the signed PE, whose
            // file version is the POS version found.
            RegisterService("TalrodexLoyaltyPOS", $"\"{SignedPePath}\" /service");
            CreateEntitiesDb($"<settings><mainServerAddress>http://127.0.0.1:{BizPort}</mainServerAddress></settings>");
            // The returned server is what the caller's using block disposes, so it stops with the
            // test.
            return new BizServer.BizServer(BizPort, CrmId, SignedPePath, utcTimeToUpdate);
        }
    }
}
