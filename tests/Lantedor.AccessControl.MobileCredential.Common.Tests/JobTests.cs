using Lantedor.AccessControl.MobileCredential.Common.HIDOrigo;
using System.Net;
using Xunit;
using static Lantedor.AccessControl.MobileCredential.Common.HIDOrigo.HIDOrigoClientProvider;

namespace Lantedor.AccessControl.MobileCredential.Common.Tests
{
    public class JobTests : OrigoTest
    {
        [Fact]
        public async Task Users()
        {
            using var client = await Authenticated();
            var externalId = Guid.NewGuid();

            // The short overload makes a user with no invitation. The flagged overload with a part
            // number also makes a pending invitation and a credential in ISSUE_INITIATED on that
            // part.
            var plain = await client.CreateUser("Ada", "Lovelace", Guid.NewGuid(), "ada@example.com", None);
            var invited = await client.CreateUser("Alan", "Turing", externalId, "alan@example.com", true, true, true, PartNumberName, None);

            Assert.Equal(("Ada", "Lovelace", "ACTIVE"), (plain.GivenName, plain.FamilyName, plain.Status));
            Assert.Empty(plain.UserInvitations);
            Assert.Equal(MobileInvitationStatus_PENDING, Assert.Single(invited.UserInvitations).Status);
            Assert.Equal(MobileCredentialStatus_ISSUE_INITIATED, Assert.Single(invited.UnregisteredCredentials).Status);
            Assert.Equal(new[] { "alan@example.com" }, (await client.GetUser(invited.Id, None)).Emails);
            // Searching by external id matches only the user created with that id, not the other
            // one.
            Assert.Equal(invited.Id, Assert.Single(await client.GetUsers(externalId.ToString(), None)).Id);
            Assert.Equal(new[] { invited.Id }, await client.GetUserIds(externalId.ToString(), None));
            // Assert.Equal on arrays compares element by element, so the ids are expected in
            // creation order.
            Assert.Equal(new[] { plain.Id, invited.Id }, await client.GetAllUserIds(None));

            await client.DeleteUser(plain.Id, None);

            Assert.Equal(new[] { invited.Id }, await client.GetAllUserIds(None));
        }

        [Fact]
        public async Task Invitations()
        {
            using var client = await Authenticated();
            var user = await client.CreateUser("Ada", "Lovelace", Guid.NewGuid(), "ada@example.com", None);

            var invitation = await client.CreateInvitation(user.Id, None);
            await client.SendInvitation(invitation.Id, None);
            Assert.Equal(invitation.InvitationCode, (await client.GetInvitation(invitation.Id, None)).InvitationCode);
            // Cancelling keeps the invitation readable. Only its status changes to CANCELLED.
            await client.CancelInvitation(invitation.Id, None);
            Assert.Equal(MobileInvitationStatus_CANCELLED, (await client.GetInvitation(invitation.Id, None)).Status);

            var (second, credential) = await client.CreateInvitation(user.Id, PartNumberName, true, true, None);

            Assert.Equal(MobileInvitationStatus_PENDING, second.Status);
            Assert.True(second.ExpirationDate > second.CreatedDate);
            Assert.Equal((56L, PartNumberName, MobileCredentialStatus_ISSUE_INITIATED), (credential.CardNumber, credential.PartNumber, credential.Status));
        }

        [Fact]
        public async Task Devices()
        {
            using var client = await Authenticated();
            var user = await client.CreateUser("Ada", "Lovelace", Guid.NewGuid(), "ada@example.com", true, true, false, PartNumberName, None);

            // Redeeming the code on the phone route creates a device for the user. The credential
            // started with the invitation then reads as ISSUED on that device.
            var deviceId = await RedeemOnPhone(user.UserInvitations.Single().InvitationCode);

            Assert.Equal(new[] { deviceId }, await client.GetUserDevices(user.Id, None));
            var device = await client.GetDevice(deviceId, None);
            Assert.Equal(MobileDeviceStatus_ACTIVE, device.Status);
            var credential = Assert.Single(device.Credentials);
            Assert.Equal(MobileCredentialStatus_ISSUED, credential.Status);

            // Deleting the device empties the user's device list. Its credential stays readable,
            // now with status REVOKED.
            await client.DeleteDevice(deviceId, None);

            Assert.Empty(await client.GetUserDevices(user.Id, None));
            Assert.Equal(MobileCredentialStatus_REVOKED, (await client.GetMobileId(credential.Id, None)).Status);
        }

        [Fact]
        public async Task MobileIds()
        {
            using var client = await Authenticated();
            var user = await client.CreateUser("Ada", "Lovelace", Guid.NewGuid(), "ada@example.com", true, false, false, null, None);
            var deviceId = await RedeemOnPhone(user.UserInvitations.Single().InvitationCode);

            // One call names the part by its name and the next by its id. Their consecutive card
            // numbers, 56 then 57, show both draw from the same part.
            var first = await client.IssueMobileId(deviceId, true, PartNumberName, None);
            var second = await client.IssueMobileId(deviceId, true, PartNumberId, None);
            // Revoking the first credential splits the searches below: active finds only the
            // second, revoked only the first, while the lists by device and by part still hold
            // both.
            await client.RevokeId(first.Id, None);

            Assert.Equal((MobileCredentialStatus_ISSUED, 56L, 57L), (second.Status, first.CardNumber, second.CardNumber));
            Assert.Equal("MOB0022", (await client.GetMobileId(second.Id, None)).PartNumberFriendlyName);
            Assert.Equal(new[] { first.Id, second.Id }, await client.GetMobileIdsByDevice(deviceId, None));
            Assert.Equal(new[] { first.Id, second.Id }, await client.GetMobileIdsByPartNumber(PartNumberId, None));
            Assert.Equal(new[] { second.Id }, await client.GetActiveMobileIds(10, PartNumberId, None));
            Assert.Equal(new[] { first.Id }, await client.GetRevokedMobileIds(10, PartNumberId, None));
            // With a count of 1, only one of the two credentials comes back.
            Assert.Single(await client.GetAllMobileIds(1, PartNumberId, None)); // count bounds the search
            var all = await client.GetAllMobileIds(10, PartNumberId, None);
            // Results are expected in ascending card number, with the revoked credential still
            // listed.
            Assert.Equal(new[] { (56L, MobileCredentialStatus_REVOKED), (57L, MobileCredentialStatus_ISSUED) }, all.Select(c => (c.CardNumber, c.Status)));
        }

        [Fact]
        public async Task PartNumbers()
        {
            using var client = await Authenticated();

            // Both part ids are expected in exactly this order.
            Assert.Equal(new[] { PartNumberId, "4924_700100" }, await client.GetAllPartNumbers(None));
            var part = await client.GetPartNumberDetails(PartNumberId, None);

            Assert.Equal((PartNumberName, "MOB0022", 445, "99", "TRK-H10301"), (part.Name, part.FriendlyName, part.AvailableQuantity, part.FacilityCode, part.FormatNumber));
        }

        [Fact]
        public async Task CustomerInfoWithLicence()
        {
            using var client = await Authenticated();
            var redeemed = await client.CreateUser("Ada", "Lovelace", Guid.NewGuid(), "ada@example.com", true, true, false, PartNumberName, None);
            await client.CreateUser("Alan", "Turing", Guid.NewGuid(), "alan@example.com", true, false, false, null, None);
            // After this, Ada's invitation is redeemed and Alan's is still pending. That gives 2
            // users, 2 active and 1 pending invitation below.
            await RedeemOnPhone(redeemed.UserInvitations.Single().InvitationCode);

            var customer = await client.GetCustomerInfo(None);

            Assert.Equal(("Lantedor Security", "ENTERPRISE", 2, 2, 1), (customer.Name, customer.SubscriptionType, customer.TotalUsers, customer.ActiveUsers, customer.PendingInvitations));
            var license = customer.License;
            // With Ada's credential issued on redeem, the licence is expected to show 1 consumed
            // and 499 available.
            Assert.Equal((PartNumberName, 1, 499, HidLicenseStatus_GOOD_STANDING), (license.PartNumber, license.ConsumedQuantity, license.AvailableQuantity, license.State));
            // DateTime equality compares ticks and ignores Kind, so this checks the instant, not
            // that the value came back as UTC.
            Assert.Equal(new DateTime(2027, 12, 31, 23, 59, 59, DateTimeKind.Utc), license.EndDate);
        }

        [Fact]
        public async Task Callbacks()
        {
            using var client = await Authenticated();

            var callbackId = await client.RegisterForCalback("https://lantedor.example/origo/events", None);
            Assert.Equal("https://lantedor.example/origo/events", await client.GetCallbackUrl(callbackId, None));
            await client.UpdateCallback(callbackId, "https://lantedor.example/origo/events2", None);
            Assert.Equal("https://lantedor.example/origo/events2", await client.GetCallbackUrl(callbackId, None));
            await client.UnregisterFromCallback(callbackId, None);

            // Once unregistered, reading the callback fails with a 404 HIDOrigoException.
            var gone = await Assert.ThrowsAsync<HIDOrigoException>(() => client.GetCallbackUrl(callbackId, None));
            Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
        }
    }
}
