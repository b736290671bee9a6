/*
 * Fetches POS update info from Biz; the tests expect BizClient to give null when the answer is an
 * error.
 */
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.LoyaltyPosAssistant.Models;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces
{
    public interface IBizClient
    {
        Task<PosUpdateInfo> GetPosUpdateInfoAsync(CancellationToken cancellationToken);
    }
}
