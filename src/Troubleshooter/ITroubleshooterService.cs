using System.ServiceModel;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter
{
    /// <summary>
    /// The Troubleshooter's service contract; its namespace is that of the data contracts beside it.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.datacontract.org/2004/07/Brarovo.Troubleshooter.Core.Contracts")]
    public interface ITroubleshooterService
    {
        [OperationContract]
        RunApplicationResult RunApplication(string filePath, string arguments, string signature);
    }
}
