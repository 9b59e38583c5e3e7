/*
 * Gathers a user's identity, emails, invitations and devices, plus a separate list in
 * UnregisteredCredentials. Each collection is an IEnumerable that stays null until assigned, so
 * readers should check for null before enumerating.
 */
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    #region Models
    public class MobileUser
    {
        public string Id { get; set; }
        public string ExternalId { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public IEnumerable<string> Emails { get; set; }
        public string Status { get; set; }
        public IEnumerable<MobileInvitation> UserInvitations { get; set; }
        public IEnumerable<MobileDevice> Devices { get; set; }
        public IEnumerable<MobileCredential> UnregisteredCredentials { get; set; }
    }
    #endregion
}
