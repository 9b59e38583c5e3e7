using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidMobileDevice
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("applicationVersion")] public string ApplicationVersion { get; set; }
        [JsonProperty("urn:hid:scim:api:ma:2.2:Credential")] public List<HidMobileCredential> Credentials { get; set; }
    }
}
