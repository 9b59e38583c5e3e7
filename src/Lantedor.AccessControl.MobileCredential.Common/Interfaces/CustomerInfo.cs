/*
 * Holds a customer's counts of active users, pending invitations and total users together with its
 * license, all as plain settable properties with no validation.
 */
namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    #region Models
    public class CustomerInfo
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string SubscriptionType { get; set; }
        public int ActiveUsers { get; set; }
        public int PendingInvitations { get; set; }
        public int TotalUsers { get; set; }
        public LicenseInfo License { get; set; }
    }
    #endregion
}
