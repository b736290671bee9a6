/*
 * Tests BackgroundUpdatingService's loop with a fake clock, a fake Biz server and a Troubleshooter
 * fake that always reports Success. Each test first registers the TalrodexLoyaltyPOS service with
 * SignedPePath.
 */
using System;
using System.Threading;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Xunit;
using static Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter.RunApplicationResult;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class BackgroundUpdatingServiceTests : TestBase
    {
        /// <summary>
        /// The clock starts at 10:00 local time, so the next local midnight is 24 − 10 = 14 hours
        /// away.
        /// </summary>
        private readonly FakeClock clock = new FakeClock { UtcNow = PosUpdateServiceTests.LocalToday(10).ToUniversalTime() };
        private readonly FakeTroubleshooter troubleshooter = new FakeTroubleshooter(ExecuteApplicationResult.Success);

        public BackgroundUpdatingServiceTests()
        {
            RegisterService("TalrodexLoyaltyPOS", SignedPePath);
        }

        /// <summary>
        /// Wait blocks until RunAsync's task ends; an exception from it fails the test wrapped in
        /// AggregateException.
        /// </summary>
        private void Run(FakeServer server, CancellationToken token) =>
            new BackgroundUpdatingService(UpdateService(server, clock, troubleshooter), Logger<BackgroundUpdatingService>(), clock).RunAsync(token).Wait();

        [Fact]
        public void Run_FailedAttempt_WaitsUntilNextLocalMidnightAndTriesAgain()
        {
            Run(PosUpdateServiceTests.BizServer(PosUpdateServiceTests.LocalToday(0), null, "abc"), CancellationToken.None);

            // After one failed attempt exactly one delay is expected: the 14 hours from 10:00 to
            // the next local midnight.
            Assert.Equal(new[] { TimeSpan.FromHours(14) }, clock.Delays);
            Assert.Single(troubleshooter.Calls);
        }

        [Fact]
        public void Run_CancelledDuringAttempt_EndsQuietly()
        {
            var shutdown = new CancellationTokenSource();

            // The token is cancelled from inside the server handler, so cancellation arrives while
            // an attempt is in progress, not during a delay.
            Run(new FakeServer(request =>
            {
                shutdown.Cancel();
                return FakeServer.Json("{}", System.Net.HttpStatusCode.InternalServerError);
            }), shutdown.Token);

            // No delay is expected, and the log must end with the normal finish line rather than
            // an unhandled-error entry.
            Assert.Empty(clock.Delays);
            Assert.DoesNotContain("Unhandled error", LogText);
            Assert.EndsWith("INFO Background service finished." + Environment.NewLine, LogText);
        }
    }
}
