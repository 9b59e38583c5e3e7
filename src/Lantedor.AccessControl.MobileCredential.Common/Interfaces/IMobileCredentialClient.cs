using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    public interface IMobileCredentialClient : IDisposable
    {
        Task AuthenticateClient(CancellationToken cancellationToken);

        Task<MobileUser> GetUser(string userId, CancellationToken cancellationToken);
        Task<IEnumerable<MobileUser>> GetUsers(string externalId, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetUserIds(string externalId, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetAllUserIds(CancellationToken cancellationToken);
        Task DeleteUser(string userId, CancellationToken cancellationToken);
        Task<MobileUser> CreateUser(string givenName, string familyName, Guid userExternalID, string email, CancellationToken cancellationToken);
        Task<MobileUser> CreateUser(string givenName, string familyName, Guid userExternalID, string email, bool createInvitationCode, bool assignCredential, bool sendInvitationEmail, string partNumber, CancellationToken cancellationToken);

        Task<MobileInvitation> GetInvitation(string invitationId, CancellationToken cancellationToken);
        Task<MobileInvitation> CreateInvitation(string userId, CancellationToken cancellationToken);
        Task<(MobileInvitation, MobileCredential)> CreateInvitation(string userId, string partNumber, bool sendInvitationEmail, bool assignCredential, CancellationToken cancellationToken);
        Task CancelInvitation(string invitationId, CancellationToken cancellationToken);
        Task SendInvitation(string invitationId, CancellationToken cancellationToken);

        Task<MobileDevice> GetDevice(string deviceId, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetUserDevices(string userId, CancellationToken cancellationToken);
        Task DeleteDevice(string deviceId, CancellationToken cancellationToken);

        Task<MobileCredential> IssueMobileId(string deviceId, bool assignCredential, string partNumber, CancellationToken cancellationToken);
        Task<MobileCredential> GetMobileId(string credentialId, CancellationToken cancellationToken);
        Task RevokeId(string credentialId, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetMobileIdsByDevice(string deviceId, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetMobileIdsByPartNumber(string partNumber, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetActiveMobileIds(int maxCount, string partNumberId, CancellationToken cancellationToken);
        Task<IEnumerable<string>> GetRevokedMobileIds(int maxCount, string partNumberId, CancellationToken cancellationToken);
        Task<IEnumerable<MobileCredential>> GetAllMobileIds(int maxCount, string partNumberId, CancellationToken cancellationToken);

        Task<IEnumerable<string>> GetAllPartNumbers(CancellationToken cancellationToken);
        Task<PartNumber> GetPartNumberDetails(string partNumberId, CancellationToken cancellationToken);

        Task<CustomerInfo> GetCustomerInfo(CancellationToken cancellationToken);

        Task<string> RegisterForCalback(string url, CancellationToken cancellationToken);
        Task UpdateCallback(string callbackId, string url, CancellationToken cancellationToken);
        Task<string> GetCallbackUrl(string callbackId, CancellationToken cancellationToken);
        Task UnregisterFromCallback(string callbackId, CancellationToken cancellationToken);
    }
}
