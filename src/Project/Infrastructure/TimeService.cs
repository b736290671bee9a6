/*
 * Real clock behind ITimeService. UtcNow reads the system clock on each access, and DelayAsync is
 * Task.Delay, which throws TaskCanceledException when the token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project.Infrastructure
{
    internal sealed class TimeService : ITimeService
    {
        public DateTime UtcNow => DateTime.UtcNow;

        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
    }
}
