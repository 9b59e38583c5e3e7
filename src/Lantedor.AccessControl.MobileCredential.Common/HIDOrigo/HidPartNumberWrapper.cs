using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidPartNumberWrapper
    {
        [JsonProperty("urn:hid:scim:api:ma:2.2:PartNumber")] public List<HidPartNumber> PartNumbers { get; set; }
    }
}
