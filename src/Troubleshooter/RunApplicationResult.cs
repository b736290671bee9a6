/*
 * Data contract for the result of running an external application, pairing an outcome code with an
 * optional exit code. Contract names and namespaces are set explicitly, so the serialized form
 * stays tied to that namespace rather than to this CLR namespace.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter
{
    [DataContract(
        Name = "RunApplicationResult",
        Namespace = "http://schemas.datacontract.org/2004/07/Brarovo.Troubleshooter.Core.Contracts"
    )]
    public sealed class RunApplicationResult
    {
        /// <summary>
        /// The exit code defaults to null, for outcomes where no process exit code exists.
        /// </summary>
        public RunApplicationResult(ExecuteApplicationResult executionResult, int? exitCode = null)
        {
            ExecutionResult = executionResult;
            ExitCode = exitCode;
        }

        [DataMember(Name = "executionResult")]
        public ExecuteApplicationResult ExecutionResult { get; private set; }

        [DataMember(Name = "exitCode")]
        public int? ExitCode { get; private set; }

        [DataContract(
            Name = "ExecuteApplicationResult",
            Namespace = "http://schemas.datacontract.org/2004/07/Brarovo.Troubleshooter.Core.Contracts"
        )]
        public enum ExecuteApplicationResult
        {
            /// <summary>
            /// Values are explicit, and UnknownError sits apart at 100; EnumMember serializes each
            /// value by its name.
            /// </summary>
            [EnumMember]
            Success = 1,
            [EnumMember]
            FileNotExists = 2,
            [EnumMember]
            SignatureIsInvalid = 3,
            [EnumMember]
            CompletedWithCode = 4,
            [EnumMember]
            UnknownError = 100
        }
    }
}
