using Newtonsoft.Json;
using System;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidMobileInvitation
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("invitationCode")] public string InvitationCode { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("createdDate")] public DateTime CreatedDate { get; set; }
        [JsonProperty("expirationDate")] public DateTime ExpirationDate { get; set; }
    }
}
