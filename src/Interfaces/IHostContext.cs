/*
 * Values the plug-in takes from its host: folders, brand, restaurant CrmId and first-run flag.
 */
namespace Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces
{
    public interface IHostContext
    {
        string HomeDir { get; }
        string TempRoot { get; }
        string AppBrand { get; }
        int CrmId { get; }
        bool IsFirstRunToday { get; }
    }
}
