/*
 * Blocking call asking the Troubleshooter to run a file, given its arguments and expected
 * signature.
 */
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces
{
    public interface ITroubleshooterClient
    {
        RunApplicationResult RunApplication(string filePath, string arguments, string signature);
    }
}
