/*
 * Checks whether a POS update is needed and carries it out; the token is optional.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces
{
    public interface IPosUpdateService
    {
        Task<bool> CheckAndUpdateIfNeededAsync(CancellationToken cancellationToken = default);
    }
}
