using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidCustomer
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("subscriptionType")] public string SubscriptionType { get; set; }
        [JsonProperty("activeUsers")] public int ActiveUsers { get; set; }
        [JsonProperty("pendingInvitations")] public int PendingInvitations { get; set; }
        [JsonProperty("totalUsers")] public int TotalUsers { get; set; }
        [JsonProperty("licenses")] public List<HidLicenseInfo> Licenses { get; set; }
    }
}
