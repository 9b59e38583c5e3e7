using Newtonsoft.Json;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidMobileCredential
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("partNumber")] public string PartNumber { get; set; }
        [JsonProperty("partnumberFriendlyName")] public string PartnumberFriendlyName { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("credentialType")] public string CredentialType { get; set; }
        [JsonProperty("cardNumber")] public long CardNumber { get; set; }
    }
}
