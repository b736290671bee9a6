/*
 * Runs an installer that is already in place, given its signature and arguments, and answers with
 * a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces
{
    public interface IUpdateExecutor
    {
        Task<bool> ExecutePreparedInstallerAsync(string installerPath, string signature, string arguments, CancellationToken cancellationToken);
    }
}
