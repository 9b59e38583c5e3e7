using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidMobileListResponse
    {
        [JsonProperty("Resources")] public List<HidListResource> Resources { get; set; }
    }

    internal class HidListResource
    {
        [JsonProperty("meta")] public HidResourceMeta Data { get; set; }
    }

    internal class HidResourceMeta
    {
        [JsonProperty("location")] public string Location { get; set; }
    }
}
