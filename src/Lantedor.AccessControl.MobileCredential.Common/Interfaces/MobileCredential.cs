/*
 * Carries one credential as a data contract, where only members marked DataMember take part in
 * DataContract serialization. CardNumber is a long, while FacilityCode and Status stay free-text
 * strings.
 */
using System.Runtime.Serialization;

namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    [DataContract]
    public class MobileCredential
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string PartNumberFriendlyName { get; set; }
        [DataMember] public long CardNumber { get; set; }
        [DataMember] public string FacilityCode { get; set; }
        [DataMember] public string CredentialType { get; set; }
    }
}
