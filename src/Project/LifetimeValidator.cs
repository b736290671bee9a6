/*
 * Lifetime gate the plugin constructor checks; IsValid returns true unconditionally.
 */
namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    public static class LifetimeValidator
    {
        public static bool IsValid()
        {
            return true;
        }
    }
}
