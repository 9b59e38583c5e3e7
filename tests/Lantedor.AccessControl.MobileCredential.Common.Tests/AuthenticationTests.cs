using Lantedor.AccessControl.MobileCredential.Common.HIDOrigo;
using System.Net;
using Xunit;

namespace Lantedor.AccessControl.MobileCredential.Common.Tests
{
    public class AuthenticationTests : OrigoTest
    {
        /// <summary>
        /// Each row passes only if the client sends that id to the one token route configured to
        /// accept it. GetCustomerInfo then proves that the token works.
        /// </summary>
        [Theory]
        [InlineData(OrigoClientId, OrigoClientSecret)]   // customer IdP route only knows this client
        [InlineData(LegacyClientId, LegacyClientSecret)] // legacy IdP route only knows this one
        public async Task ClientAuthenticatesAtTheIdpItsIdNames(string clientId, string secret)
        {
            using var client = Create(clientId, secret);

            await client.AuthenticateClient(None);

            Assert.Equal(CustomerId, (await client.GetCustomerInfo(None)).Id);
        }

        [Fact]
        public async Task ClientIdWithoutDashIsRefused()
        {
            using var client = Create("LANTEDORORIGOCLIENT");

            // The test expects FormatException from the client itself, not HIDOrigoException,
            // which is what a refusal from the service becomes.
            await Assert.ThrowsAsync<FormatException>(() => client.AuthenticateClient(None));
        }

        [Fact]
        public async Task AutoReAuthenticationLetsCallsRunWithoutAuthenticateClient()
        {
            using var client = Create(autoReAuthenticate: true);
            // Only bounds the wait: no AuthenticateClient precedes the call.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            Assert.Equal(CustomerId, (await client.GetCustomerInfo(timeout.Token)).Id);
        }

        [Fact]
        public async Task ServiceErrorsBecomeHidOrigoExceptionWithStatusAndDetail()
        {
            // A known client id with a wrong secret is refused by the token route with 401, so
            // authentication itself fails.
            using var wrongSecret = Create(secret: "wrong");
            var refused = await Assert.ThrowsAsync<HIDOrigoException>(() => wrongSecret.AuthenticateClient(None));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("Invalid client credentials", refused.Detail);

            using var client = await Authenticated();
            var notFound = await Assert.ThrowsAsync<HIDOrigoException>(() => client.GetUser("999", None));
            Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
            Assert.Equal("User 999 not found", notFound.Detail);
        }
    }
}
