using Newtonsoft.Json;
using System;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidLicenseInfo
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("partNumber")] public string PartNumber { get; set; }
        [JsonProperty("availableQty")] public int AvailableQuantity { get; set; }
        [JsonProperty("consumedQty")] public int ConsumedQuantity { get; set; }
        [JsonProperty("startDate")] public DateTime StartDate { get; set; }
        [JsonProperty("endDate")] public DateTime EndDate { get; set; }
        [JsonProperty("state")] public string State { get; set; }
    }
}
