using System.Net;
using HidOrigo;
using Lantedor.AccessControl.MobileCredential.Common.HIDOrigo;
using Lantedor.AccessControl.MobileCredential.Common.Interfaces;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lantedor.AccessControl.MobileCredential.Common.Tests
{
    /// <summary>Each test gets a fresh HID Origo stand-in, started in-process on a free loopback port.</summary>
    public abstract class OrigoTest : IAsyncLifetime
    {
        // As in stubs/HidOrigo/origo.json.
        protected const string CustomerId = "lantedor";
        protected const string OrigoClientId = "LANTEDOR-ORIGO-CLIENT";
        protected const string OrigoClientSecret = "origo-stand-in-secret";
        protected const string LegacyClientId = "LANTEDOR-LEGACY-CLIENT";
        protected const string LegacyClientSecret = "legacy-stand-in-secret";
        protected const string PartNumberId = "4924_644243";
        protected const string PartNumberName = "MID-SUB-CRD_FTPN_644245";

        /// <summary>
        /// Shorthand so test calls read "None" instead of CancellationToken.None.
        /// </summary>
        protected readonly CancellationToken None = CancellationToken.None;
        private WebApplication m_origo;
        private string m_url;

        public async Task InitializeAsync()
        {
            m_origo = OrigoStub.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await m_origo.StartAsync();
            // Read only after StartAsync, when the address holds the port actually bound instead
            // of 0.
            m_url = m_origo.Urls.First();
        }

        public async Task DisposeAsync() => await m_origo.DisposeAsync();

        protected IMobileCredentialClient Create(string clientId = OrigoClientId, string secret = OrigoClientSecret, bool autoReAuthenticate = false)
        {
            var configuration = new HidOrigoConfiguration
            {
                BaseUrl = m_url,
                IdpUrl = m_url,
                LegacyIdpUrl = m_url,
                ContentType = "application/scim+json",
                ApplicationId = "Tests",
                ApplicationVersion = "1.0",
                ResourceType = "PACSUser",
                ClientRequestTimeout = "30",
                ClientAuthenticationTimeout = "300"
            };
            // NetworkCredential converts the plain secret into the SecureString that the provider
            // takes.
            return HIDOrigoClientProvider.Create(configuration, CustomerId, clientId, new NetworkCredential(string.Empty, secret).SecurePassword, autoReAuthenticate);
        }

        /// <summary>
        /// The caller owns the returned client and disposes it.
        /// </summary>
        protected async Task<IMobileCredentialClient> Authenticated()
        {
            var client = Create();
            await client.AuthenticateClient(None);
            return client;
        }

        /// <summary>Plays the phone app redeeming the invitation code; returns the new device's id.</summary>
        protected async Task<string> RedeemOnPhone(string invitationCode)
        {
            using var http = new HttpClient();
            // No body is sent; the invitation code travels in the path.
            var response = await http.PostAsync($"{m_url}/phone/redeem/{invitationCode}", null);
            // Throws on a non-success reply, so a failed redeem stops the test here.
            response.EnsureSuccessStatusCode();
            // The reply's "id" field is the new device's id.
            return JObject.Parse(await response.Content.ReadAsStringAsync())["id"].ToString();
        }
    }
}
