using Newtonsoft.Json;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidPartNumber
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("partNumber")] public string Name { get; set; }
        [JsonProperty("friendlyName")] public string FriendlyName { get; set; }
        [JsonProperty("availableQty")] public int AvailableQuantity { get; set; }
        [JsonProperty("programmingData")] public HidProgrammingData ProgrammingData { get; set; }
    }

    internal class HidProgrammingData
    {
        [JsonProperty("facility code")] public string FacilityCode { get; set; }
        [JsonProperty("format_number")] public string FormatNumber { get; set; }
    }
}
