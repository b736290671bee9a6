/*
 * Update info answer from Biz: the installer signature and the update time. A missing
 * utcTimeToUpdate leaves the default DateTime.
 */
using System;
using System.Text.Json.Serialization;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Models
{
    public sealed class PosUpdateInfo
    {
        [JsonPropertyName("signature")]
        public string Signature { get; set; }

        [JsonPropertyName("utcTimeToUpdate")]
        public DateTime UtcTimeToUpdate { get; set; }
    }
}
