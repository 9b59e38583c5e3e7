using Newtonsoft.Json;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidErrorResponse
    {
        [JsonProperty("detail")] public string Detail { get; set; }
    }
}
