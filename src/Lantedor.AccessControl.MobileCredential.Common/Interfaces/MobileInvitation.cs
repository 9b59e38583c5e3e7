/*
 * Records one invitation as a data contract with its code, status, and creation and expiration
 * dates. Nothing here enforces an order between the two dates.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    [DataContract]
    public class MobileInvitation
    {
        [DataMember] public string InvitationCode { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public DateTime CreatedDate { get; set; }
        [DataMember] public DateTime ExpirationDate { get; set; }
        [DataMember] public string Id { get; set; }
    }
}
