/*
 * Checks the update executor over a real WCF client. The troubleshooter's answer decides success,
 * and with no service listening the call is expected to give false and log an error rather than
 * throw.
 */
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;
using Xunit;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class UpdateExecutorTests : TestBase
    {
        private bool Execute()
        {
            // A new client per call, disposed afterwards; it dials the address HostTroubleshooter
            // listens on.
            using (var client = new WcfTroubleshooterClient())
            {
                return new UpdateExecutor(client, Logger<UpdateExecutor>())
                    .ExecutePreparedInstallerAsync("/tmp/PosUpdate.exe", "abc", "/quiet /norestart", CancellationToken.None).Result;
            }
        }

        [Theory]
        [InlineData(RunApplicationResult.ExecuteApplicationResult.Success, true)]
        [InlineData(RunApplicationResult.ExecuteApplicationResult.CompletedWithCode, false)]
        public void Execute_TroubleshooterAnswer_GivesSuccessOnlyForSuccess(RunApplicationResult.ExecuteApplicationResult result, bool expected)
        {
            var troubleshooter = new FakeTroubleshooter(result);
            using (ServiceHost host = PluginTests.HostTroubleshooter(troubleshooter))
            {
                // The host is closed when the using block ends, before the recorded call is read.
                Assert.Equal(expected, Execute());
            }

            // The call lists path, arguments, signature, so the "abc" given second to the executor
            // must reach the troubleshooter as the signature.
            Assert.Equal("/tmp/PosUpdate.exe /quiet /norestart abc", troubleshooter.Calls.Single());
        }

        [Fact]
        public void Execute_NoServiceListening_GivesFalse()
        {
            // No ServiceHost is open, so the client's call cannot connect.
            Assert.False(Execute());
            Assert.Contains("ERROR Troubleshooter call failed", LogText);
        }
    }
}
