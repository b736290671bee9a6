/*
 * Checks the update service's decision flow against an in-process Biz server and a clock that
 * advances at once. A version out of range ends with no request, and a later update time is waited
 * for before the signature is fetched again. An update time missed by over half an hour fails on a
 * run that is not the first today. An installer run deletes the downloaded file only when it
 * succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;
using Xunit;
using static Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter.RunApplicationResult;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class PosUpdateServiceTests : TestBase
    {
        /// <summary>
        /// The clock starts at 10:00 local time today; the tests place update times in hours
        /// relative to it.
        /// </summary>
        private readonly FakeClock clock = new FakeClock { UtcNow = LocalToday(10).ToUniversalTime() };

        public PosUpdateServiceTests()
        {
            // Every test has a POS service registered with the signed PE as its image.
            RegisterService("TalrodexLoyaltyPOS", SignedPePath);
        }

        internal static DateTime LocalToday(double hours) => DateTime.Today.AddHours(hours);

        /// <summary>
        /// The Biz server: the update info with each signature in turn (null: an HTTP error), and
        /// the installer.
        /// </summary>
        internal static FakeServer BizServer(DateTime localTimeToUpdate, params string[] signatures)
        {
            int infoRequests = 0;
            return new FakeServer(request =>
            {
                // A request with a Range header is an installer download; every other request asks
                // for the update info.
                if (request.Headers.Range != null)
                {
                    return FakeServer.Range(request, File.ReadAllBytes(SignedPePath));
                }

                // Each info request takes the next signature and the last repeats once the list
                // runs out: with "first", "second" the indices run 0, 1, 1 and so on.
                string signature = signatures[Math.Min(infoRequests++, signatures.Length - 1)];
                return signature == null
                    ? FakeServer.Json("{}", HttpStatusCode.InternalServerError)
                    : FakeServer.UpdateInfo(signature, localTimeToUpdate.ToUniversalTime());
            });
        }

        [Fact]
        public async Task Check_VersionOutsideRange_EndsWithoutDownload()
        {
            RegisterMsiProduct(Guid.NewGuid(), "9.3.7", "Talrodex");
            FakeServer server = BizServer(LocalToday(10), "abc");

            // 9.3.7 falls outside the updatable range, so the check returns true having made no
            // request at all.
            Assert.True(await UpdateService(server, clock, new FakeTroubleshooter(ExecuteApplicationResult.Success)).CheckAndUpdateIfNeededAsync());
            Assert.Empty(server.Requests);
        }

        [Fact]
        public async Task Check_UpdateTimeLaterToday_WaitsThenRefetchesSignatureAndRuns()
        {
            var troubleshooter = new FakeTroubleshooter(ExecuteApplicationResult.Success);
            FakeServer server = BizServer(LocalToday(12), "first", "second");

            Assert.True(await UpdateService(server, clock, troubleshooter).CheckAndUpdateIfNeededAsync());
            // 12:00 minus the clock's 10:00 gives the single two-hour delay, after which FakeClock
            // stands at 12:00.
            Assert.Equal(new[] { TimeSpan.FromHours(2) }, clock.Delays);
            // The signature passed is the one fetched after the wait, not the first.
            Assert.Equal($"{Profile.InstallerPath} /quiet /norestart second", troubleshooter.Calls.Single());
        }

        [Fact]
        public async Task Check_OverHalfAnHourLateAndNotFirstRunToday_FailsWithoutRunning()
        {
            var troubleshooter = new FakeTroubleshooter(ExecuteApplicationResult.Success);

            // 9.45 hours is 09:27, 33 minutes before the clock's 10:00; on a run that is not the
            // first today that is too late, and nothing runs.
            Assert.False(await UpdateService(BizServer(LocalToday(9.45), "abc"), clock, troubleshooter, isFirstRunToday: false).CheckAndUpdateIfNeededAsync());
            Assert.Empty(troubleshooter.Calls);
        }

        [Theory]
        [InlineData(ExecuteApplicationResult.Success, true)]
        [InlineData(ExecuteApplicationResult.CompletedWithCode, false)]
        public async Task Check_InstallerRun_DeletesFilesOnlyOnSuccess(ExecuteApplicationResult result, bool succeeded)
        {
            var troubleshooter = new FakeTroubleshooter(result);

            // 9.75 hours is 09:45, fifteen minutes late and within the half hour, so the installer
            // runs even though this is not the first run today.
            Assert.Equal(succeeded, await UpdateService(BizServer(LocalToday(9.75), "abc"), clock, troubleshooter, isFirstRunToday: false).CheckAndUpdateIfNeededAsync());
            Assert.Single(troubleshooter.Calls);
            // The installer file remains exactly when the run did not succeed.
            Assert.Equal(!succeeded, File.Exists(Profile.InstallerPath));
        }
    }
}
