using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidMobileDeviceWrapper
    {
        [JsonProperty("urn:hid:scim:api:ma:2.2:CredentialContainer")] public List<HidMobileDevice> Devices { get; set; }
    }
}
