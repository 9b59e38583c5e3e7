using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidMobileCredentialWrapper
    {
        [JsonProperty("urn:hid:scim:api:ma:2.2:Credential")] public List<HidMobileCredential> Credentials { get; set; }
    }
}
