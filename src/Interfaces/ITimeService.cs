/*
 * Clock and delay behind an interface, so tests can replace real time with a fake clock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces
{
    public interface ITimeService
    {
        DateTime UtcNow { get; }

        Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
    }
}
