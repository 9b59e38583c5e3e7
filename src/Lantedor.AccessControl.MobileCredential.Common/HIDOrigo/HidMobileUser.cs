using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    internal class HidMobileUser
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("externalId")] public string ExternalId { get; set; }
        [JsonProperty("name")] public HidUserName UserName { get; set; }
        [JsonProperty("emails")] public List<HidUserEmail> Emails { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("urn:hid:scim:api:ma:2.2:UserInvitation")] public List<HidMobileInvitation> UserInvitations { get; set; }
        [JsonProperty("urn:hid:scim:api:ma:2.2:CredentialContainer")] public List<HidMobileDevice> Devices { get; set; }
        [JsonProperty("urn:hid:scim:api:ma:2.2:Credential")] public List<HidMobileCredential> UnregisteredCredentials { get; set; }
    }

    internal class HidUserName
    {
        [JsonProperty("familyName")] public string FamilyName { get; set; }
        [JsonProperty("givenName")] public string GivenName { get; set; }
    }

    internal class HidUserEmail
    {
        [JsonProperty("value")] public string Value { get; set; }
    }
}
