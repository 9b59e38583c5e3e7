/*
 * Collects the status strings for mobile credentials, invitations, devices and licenses, and
 * builds a client that callers see only through the IMobileCredentialClient interface. Create does
 * no work of its own: it hands every argument straight to the HIDOrigoClient constructor. All
 * constants are plain strings, so any matching against them is by exact text.
 */
using Lantedor.AccessControl.MobileCredential.Common.Interfaces;
using System.Security;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    public class HIDOrigoClientProvider
    {
        /// <summary>
        /// Credential statuses give each in-progress stage its own failure value, for example
        /// ISSUING with ISSUING_FAILURE and REVOKING with REVOKING_FAILURE.
        /// </summary>
        public const string MobileCredentialStatus_UNBOUND = "UNBOUND";
        public const string MobileCredentialStatus_ISSUE_INITIATED = "ISSUE_INITIATED";
        public const string MobileCredentialStatus_ISSUING = "ISSUING";
        public const string MobileCredentialStatus_ISSUING_FAILURE = "ISSUING_FAILURE";
        public const string MobileCredentialStatus_ISSUED = "ISSUED";
        public const string MobileCredentialStatus_REVOKE_INITIATED = "REVOKE_INITIATED";
        public const string MobileCredentialStatus_REVOKING = "REVOKING";
        public const string MobileCredentialStatus_REVOKING_FAILURE = "REVOKING_FAILURE";
        public const string MobileCredentialStatus_REVOKED = "REVOKED";
        /// <summary>
        /// Invitation PENDING has the same text as MobileDeviceStatus_PENDING, so a bare "PENDING"
        /// string cannot tell which kind of status it came from.
        /// </summary>
        public const string MobileInvitationStatus_PENDING = "PENDING";
        public const string MobileInvitationStatus_FAILED = "FAILED";
        public const string MobileInvitationStatus_ACKNOWLEDGED = "ACKNOWLEDGED";
        public const string MobileInvitationStatus_EXPIRED = "EXPIRED";
        public const string MobileInvitationStatus_CANCELLED = "CANCELLED";
        public const string MobileInvitationStatus_NOT_SUPPORTED = "NOT_SUPPORTED";
        public const string MobileInvitationStatus_CANCEL_FAILED = "CANCEL_FAILED";
        public const string MobileDeviceStatus_PENDING = "PENDING";
        public const string MobileDeviceStatus_ACTIVE = "ACTIVE";
        public const string MobileDeviceStatus_REGISTERED = "REGISTERED";
        public const string MobileDeviceStatus_NOT_ELIGIBLE = "NOT_ELIGIBLE";
        public const string MobileDeviceStatus_TERMINATED = "TERMINATED";
        public const string MobileDeviceStatus_INACTIVE = "INACTIVE";
        public const string MobileDeviceStatus_DELETE_INITIATED = "DELETE_INITIATED";
        public const string MobileDeviceStatus_DELETE_FAILED = "DELETE_FAILED";
        /// <summary>
        /// Unlike the other groups, license statuses are mixed-case words with spaces, so an exact
        /// comparison must keep that casing and spacing.
        /// </summary>
        public const string HidLicenseStatus_GOOD_STANDING = "Good Standing";
        public const string HidLicenseStatus_NEARING_LIMIT = "Nearing Limit";
        public const string HidLicenseStatus_FULL_USAGE = "Full Usage";
        public const string HidLicenseStatus_UNKNOWN = "Unknown";

        /// <summary>
        /// Token re-authentication is off unless the caller passes true. The secret travels as a
        /// SecureString, and the concrete client type stays hidden behind the returned interface.
        /// </summary>
        public static IMobileCredentialClient Create(HidOrigoConfiguration hidOrigoConfiguration, string customerId, string clientId, SecureString clientSecret, bool doAutoReAuthenticateToken = false)
        {
            return new HIDOrigoClient(hidOrigoConfiguration, customerId, clientId, clientSecret, doAutoReAuthenticateToken);
        }
    }
}
