/*
 * JSON error body of a failed Biz answer, mapped to the camel-case names in the attributes.
 * System.Text.Json leaves HttpStatusCode null and IsIntegrationError false when those fields are
 * absent.
 */
using System.Text.Json.Serialization;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Models
{
    public sealed class PosUpdateError
    {
        [JsonPropertyName("errorCode")]
        public string ErrorCode { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("httpStatusCode")]
        public int? HttpStatusCode { get; set; }

        [JsonPropertyName("isIntegrationError")]
        public bool IsIntegrationError { get; set; }
    }
}
