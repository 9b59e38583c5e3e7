/*
 * Wraps a SCIM-style REST API for users, invitations, credential containers, credentials, part
 * numbers, customer details and callback registrations. Each public call first blocks on the Ready
 * event, which AuthenticateClient sets once it has a token. It then sends a request whose relative
 * path begins with the customer id, passes the response to GetOrigoResponseStringContent (which
 * throws HIDOrigoException on a non-success status), and maps the service's JSON types to the
 * interface's model types. The nested AuthorizationHandler copies the current token onto each
 * outgoing request. Either a background renewal loop or the caller must authenticate first,
 * otherwise every call waits until its token is canceled.
 */
using Lantedor.AccessControl.MobileCredential.Common.Interfaces;
using Lantedor.Diagnostics.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    /// <summary>
    /// Holds one HttpClient for the whole lifetime of the instance, plus the token state shared
    /// between the renewal loop, AuthenticateClient and the request handler.
    /// </summary>
    internal class HIDOrigoClient : IMobileCredentialClient, IDisposable
    {
        /// <summary>
        /// Shared by all instances; used for renewal progress and for errors caught in the
        /// background loop.
        /// </summary>
        private static readonly ILogger Logger = GlobalLogManager.GetClassLogger(typeof(HIDOrigoClient));

        /// <summary>
        /// Built once in the constructor with AuthorizationHandler as its pipeline and given its
        /// base address, default headers and timeout there; Dispose sets it to null.
        /// </summary>
        private HttpClient Client;
        /// <summary>
        /// Supplies the base and identity-provider URLs, the content type, the application headers,
        /// both timeouts and the resource type written into request bodies.
        /// </summary>
        private readonly HidOrigoConfiguration Configuration;

        /// <summary>
        /// Volatile so that the background renewal loop, running on a pool thread, sees the flag
        /// Dispose writes.
        /// </summary>
        private volatile bool m_isDisposed;
        /// <summary>
        /// The whole header object is replaced on each renewal rather than changed in place, and
        /// the field is volatile so the handler always reads a fully built value. A request already
        /// being sent keeps the header it was given.
        /// </summary>
        private volatile AuthenticationHeaderValue m_authorization;
        /// <summary>
        /// A UTC time computed locally from the configured authentication timeout, not read from
        /// the token response. MinValue means no token has been obtained yet, so the first refresh
        /// check always authenticates.
        /// </summary>
        private DateTime TokenExpiryDate { get; set; }
        private string CustomerId { get; set; }
        private string ClientId { get; set; }
        /// <summary>
        /// Turned into a plain string only while the token request form is being built.
        /// </summary>
        private SecureString ClientSecret { get; set; }

        /// <summary>
        /// The core SCIM user schema; create-user bodies list it after the user-action schema.
        /// </summary>
        private readonly string m_userSchema = @"urn:ietf:params:scim:schemas:core:2.0:User";
        /// <summary>
        /// Used as the only schema entry in every .search request body built below.
        /// </summary>
        private readonly string m_searchSchema = @"urn:ietf:params:scim:api:messages:2.0:SearchRequest";
        /// <summary>
        /// Serves both as an entry in "schemas" and as the property name of the nested object that
        /// carries the Y/N action flags, the part number and the credential.
        /// </summary>
        private readonly string m_userActionSchema = @"urn:hid:scim:api:ma:2.2:UserAction";
        /// <summary>
        /// Used the same way for callback bodies: as a schemas entry and as the name of the object
        /// that holds callbackUrl.
        /// </summary>
        private readonly string m_callbackRegistrationSchema = @"urn:hid:scim:api:ma:2.2:CallbackRegistration";

        /// <summary>
        /// Lets only one authentication run at a time, so one run's Reset cannot fall between
        /// another run's header update and its Set.
        /// </summary>
        private readonly SemaphoreSlim m_semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts unset. AuthenticateClient resets it on entry and sets it only after a token and
        /// an expiry are stored. If an authentication throws, it stays reset, and API calls wait
        /// until a later attempt succeeds or their own token is canceled.
        /// </summary>
        private ManualResetEventSlim Ready { get; set; } = new ManualResetEventSlim();
        /// <summary>
        /// Cancels the renewal loop's delays; Dispose disposes it.
        /// </summary>
        private readonly CancellationTokenSource m_authCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Takes only the legacy identity-provider base URL, giving "{LegacyIdpUrl}/authn/token".
        /// </summary>
        private const string LEGACY_IDP_FORMAT = @"{0}/authn/token";
        /// <summary>
        /// Places the customer id in the path, so customer "123" gives
        /// "{IdpUrl}/authentication/customer/123/token".
        /// </summary>
        private const string IDP_FORMAT = @"{0}/authentication/customer/{1}/token";

        /// <summary>
        /// Stores the credentials and prepares the HTTP client, but gets a token only when
        /// doAutoReAuthenticateToken is true. Otherwise AuthenticateClient must be called before
        /// any API method will proceed.
        /// </summary>
        public HIDOrigoClient(HidOrigoConfiguration configuration, string customerId, string clientId, SecureString clientSecret, bool doAutoReAuthenticateToken = false)
        {
            CustomerId = customerId;
            ClientId = clientId;
            ClientSecret = clientSecret;
            Configuration = configuration;
            Client = new HttpClient(new AuthorizationHandler(this));
            // Request timeout in seconds; it stays 180 when the configured value is missing or
            // does not parse.
            var timeout = 180d;
            if (Configuration != null)
            {
                // Parsed with the current culture, so "90" gives a 90-second timeout, and text
                // that does not parse leaves the default in place.
                if (double.TryParse(Configuration.ClientRequestTimeout, out double requestTimeout))
                {
                    timeout = requestTimeout;
                }
            }

            // The trailing slash matters. A relative path such as "123/users" then resolves to
            // "{BaseUrl}/customer/123/users" rather than replacing the "customer" segment. A value
            // that does not form an absolute URI throws here.
            if (!Uri.TryCreate($"{Configuration.BaseUrl}/customer/", UriKind.Absolute, out Uri url))
                throw new UriFormatException();

            Client.BaseAddress = url;
            // Every request asks for the configured content type, the same type that request
            // bodies declare.
            Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Configuration.ContentType));
            // Sent with every API request. The token request uses a separate client and does not
            // carry these headers.
            Client.DefaultRequestHeaders.Add("Application-Version", Configuration.ApplicationVersion);
            Client.DefaultRequestHeaders.Add("Application-Id", Configuration.ApplicationId);
            // Set here because HttpClient does not allow its properties to change once it has sent
            // a request.
            Client.Timeout = TimeSpan.FromSeconds(timeout);
            // MinValue keeps RefreshTokenAuthenticationAsync from seeing a token that is still
            // valid before the first authentication.
            TokenExpiryDate = DateTime.MinValue;

            if (doAutoReAuthenticateToken)
            {
                // Started without being awaited, so the constructor returns at once and callers
                // rely on Ready to know when the first token is in place. Every exception is
                // caught inside the loop.
                Task.Run(async () =>
                {
                    while (!m_isDisposed)
                    {
                        try
                        {
                            if (!m_isDisposed)
                            {
                                // On the first pass the expiry is MinValue, so this authenticates
                                // at once. Later passes authenticate again only once the stored
                                // expiry has passed.
                                await RefreshTokenAuthenticationAsync(m_authCancellationTokenSource.Token);
                                // Sleeps until the stored expiry. With the default 300-second
                                // lifetime it wakes about 300 seconds after the last token. If the
                                // expiry has already passed, Task.Delay rejects the negative delay
                                // and the catch below retries.
                                await Task.Delay(TokenExpiryDate - DateTime.UtcNow, m_authCancellationTokenSource.Token);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Once Dispose has run, exceptions from canceled delays are neither
                            // logged nor retried, and the while condition ends the loop.
                            if (!m_isDisposed)
                            {
                                Logger.Error?.Trace(ex);
                                // Waits 30 seconds before retrying after a failed authentication
                                // or delay. The wait can itself be canceled, which ends up back in
                                // this catch path.
                                await Task.Delay(TimeSpan.FromSeconds(30), m_authCancellationTokenSource.Token);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Skips the request while the local expiry is still ahead. Because of that, a manual
        /// AuthenticateClient call pushes the next automatic renewal back.
        /// </summary>
        private async Task RefreshTokenAuthenticationAsync(CancellationToken cancellationToken)
        {
            if (DateTime.UtcNow < TokenExpiryDate)
            {
                return;
            }

            Logger.Info?.Trace("Refreshing HID Origo Client token");
            await AuthenticateClient(cancellationToken);
            Logger.Info?.Trace("Token refreshed");
        }

        /// <summary>
        /// Authenticate client.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task AuthenticateClient(CancellationToken cancellationToken)
        {
            // Waiting for the lock ignores the cancellation token; only the token request that
            // follows can be canceled.
            await m_semaphoreSlim.WaitAsync();
            try
            {
                // From this point every API method blocks until the new token is stored, so no
                // request is sent with a header that is being replaced.
                Ready.Reset();

                // Authenticate HIDOrigoClient 
                var auth = new HttpClient();
                // Form fields for the OAuth 2.0 client-credentials grant. The secret is decoded to
                // plain text only for this dictionary.
                var formContent = new Dictionary<string, string> {
                    { "client_id", ClientId },
                    { "client_secret", SecureStringUtilities.ToUnsecureString(ClientSecret) },
                    { "grant_type", "client_credentials" }
                };
                // Position of the first hyphen. The check below makes sure one exists before the
                // text after it is read.
                int indexOfPostfixInClientID = ClientId.IndexOf('-');
                // Pre-checking for "-" prefix
                if (!ClientId.Contains('-'))
                {
                    // Thrown inside the try, so the finally still releases the semaphore, but
                    // Ready stays reset.
                    throw new FormatException("Invalid ClientID Format");
                }
                // Picks the endpoint from the text after the first hyphen, compared in lower case.
                // "abc-Oxyz" gives "oxyz", which starts with "o" and uses the customer-scoped
                // address. "abc-xyz" uses the legacy address.
                HttpRequestMessage sentMessage = ClientId.ToLowerInvariant().Substring(indexOfPostfixInClientID + 1).StartsWith("o")
                    ? new HttpRequestMessage(HttpMethod.Post, string.Format(IDP_FORMAT, Configuration.IdpUrl, CustomerId)) {
                        Content = new FormUrlEncodedContent(formContent) }
                    : new HttpRequestMessage(HttpMethod.Post, string.Format(LEGACY_IDP_FORMAT, Configuration.LegacyIdpUrl)) {
                        Content = new FormUrlEncodedContent(formContent)};
                // No status check is done here. GetOrigoResponseStringContent throws
                // HIDOrigoException for a failed token request before anything is parsed.
                HttpResponseMessage resp = await auth.SendAsync(sentMessage, cancellationToken);

                // AuthenticationToken supplies the token type and the access token used for the
                // header.
                AuthenticationToken result = JsonConvert.DeserializeObject<AuthenticationToken>(await GetOrigoResponseStringContent(resp));

                // Joins type and token, so "Bearer" and "abc" parse to scheme Bearer with
                // parameter abc. Storing the new object is what makes the handler use it on later
                // requests.
                m_authorization = AuthenticationHeaderValue.Parse(result.TokenType + " " + result.AccessToken);

                // Token lifetime in seconds. It defaults to 300 and is taken only from
                // configuration, not from the token response.
                var tokenTimeout = 300.00d;
                if (Configuration != null)
                {
                    if (double.TryParse(Configuration.ClientAuthenticationTimeout, out double _tokenTimeout))
                    {
                        tokenTimeout = _tokenTimeout;
                    }
                }

                // A token obtained at time t with the default lifetime is treated as expiring at t
                // + 300 seconds. The renewal loop sleeps until then.
                TokenExpiryDate = DateTime.UtcNow.AddSeconds(tokenTimeout);

                // Set last, so waiting callers resume only after both the header and the expiry
                // are stored.
                Ready.Set();
            }
            finally
            {
                // Runs on success and on failure alike, so a failed attempt does not keep later
                // renewals waiting.
                m_semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Method to get an existing user.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The Origo User.</returns>
        public async Task<MobileUser> GetUser(string userId, CancellationToken cancellationToken)
        {
            // Blocks the calling thread, not just the task, until a token is ready. Canceling the
            // token throws OperationCanceledException here.
            Ready.Wait(cancellationToken);

            // The path is relative to the "…/customer/" base address, giving
            // "{customer}/users/{userId}".
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/users/" + userId, cancellationToken);

            HidMobileUser origoUser = JsonConvert.DeserializeObject<HidMobileUser>(await GetOrigoResponseStringContent(response));

            // A null deserialization result maps to a null MobileUser.
            return GetMobileUser(origoUser);
        }

        /// <summary>
        /// Method to get users by externalID.
        /// </summary>
        /// <param name="externalId">The user external ID.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A list of users.</returns>
        public async Task<IEnumerable<MobileUser>> GetUsers(string externalId, CancellationToken cancellationToken)
        {
            // Searches by external id first, then fetches each match in full, so one call can
            // issue many requests.
            Ready.Wait(cancellationToken);

            // The search body filters on ACTIVE status and the given external id and asks for at
            // most 20 results.
            StringContent content = new StringContent(ConstructSearchUserByExternalIdJson(externalId));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            // SCIM search is done with a POST to the ".search" path rather than a GET with query
            // parameters.
            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/users/.search", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoUserListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            // Each resource's meta location is reduced to its last path segment, so ".../users/42"
            // yields "42". Entries with no location are dropped, and missing Resources gives null.
            var users = origoUserListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            // Covers both a missing Resources array and a search that matched nothing, returning
            // an empty sequence instead of null.
            if (users == null || !users.Any())
            {
                return Enumerable.Empty<MobileUser>();
            }

            // Sends all user GETs at once, waits for every response, then reads all bodies at
            // once. Any failed response makes the await throw HIDOrigoException. Results keep the
            // order of the ids, and empty bodies are skipped.
            IEnumerable<HidMobileUser> origoUsers = (await Task.WhenAll((await Task.WhenAll(users.Select(x => Client.GetAsync(CustomerId + "/users/" + x, cancellationToken)).ToList())).Select(GetOrigoResponseStringContent).ToList()))
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => JsonConvert.DeserializeObject<HidMobileUser>(x));

            // Each fetched user goes through the same null-tolerant mapper as GetUser.
            return origoUsers.Select(GetMobileUser);
        }

        /// <summary>
        /// Runs the same search as GetUsers but returns only the ids, without fetching each user.
        /// Returns null when the response has no Resources.
        /// </summary>
        public async Task<IEnumerable<string>> GetUserIds(string externalId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            StringContent content = new StringContent(ConstructSearchUserByExternalIdJson(externalId));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/users/.search", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoUserListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var userIds = origoUserListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return userIds;
        }

        /// <summary>
        /// Method to get all users IDs.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>A list of users IDs.</returns>
        public async Task<IEnumerable<string>> GetAllUserIds(CancellationToken cancellationToken)
        {
            // Lists the customer's users with a plain GET and sends no paging or filter
            // parameters.
            Ready.Wait(cancellationToken);

            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/users", cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoUserListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var userIds = origoUserListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return userIds;
        }

        /// <summary>
        /// Method to delete an existing user.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The response of the request.</returns>
        public async Task DeleteUser(string userId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // The body is discarded. The call is made only so that an error status becomes an
            // HIDOrigoException.
            HttpResponseMessage response = await Client.DeleteAsync(CustomerId + "/users/" + userId, cancellationToken);

            await GetOrigoResponseStringContent(response);
        }

        /// <summary>
        /// Method to create a user.
        /// </summary>
        /// <param name="givenName">The user given name for the user account lookup.</param>
        /// <param name="familyName">The user family Name for the user account lookup.</param>
        /// <param name="userExternalID">The user externalID.</param>
        /// <param name="email">The email.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The created user.</returns>
        public async Task<MobileUser> CreateUser(string givenName, string familyName, Guid userExternalID, string email, CancellationToken cancellationToken)
        {
            // Sends all three action flags as "N" with an empty part number, through the defaults
            // of ConstructCreateUserJson.
            Ready.Wait(cancellationToken);

            StringContent content = new StringContent(
                ConstructCreateUserJson(givenName, familyName, userExternalID, email));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/users", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileUser origoUser = JsonConvert.DeserializeObject<HidMobileUser>(responseString);

            return GetMobileUser(origoUser);
        }

        /// <summary>
        /// Same request as the overload above, with the invitation, credential-assignment and
        /// e-mail flags and the part number supplied by the caller.
        /// </summary>
        public async Task<MobileUser> CreateUser(string givenName, string familyName, Guid userExternalID, string email, bool createInvitationCode, bool assignCredential, bool sendInvitationEmail, string partNumber, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            StringContent content = new StringContent(
                ConstructCreateUserJson(givenName, familyName, userExternalID, email, partNumber, createInvitationCode, assignCredential, sendInvitationEmail));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/users", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileUser origoUser = JsonConvert.DeserializeObject<HidMobileUser>(responseString);

            return GetMobileUser(origoUser);
        }

        /// <summary>
        /// Method to get an invitation.
        /// </summary>
        /// <param name="invitationId">The invitation Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The Origo Invitation.</returns>
        public async Task<MobileInvitation> GetInvitation(string invitationId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Invitations are read at customer level ("{customer}/invitation/{id}") and arrive in
            // a wrapper list, of which only the first entry is used. An empty or missing list
            // gives null.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/invitation/" + invitationId, cancellationToken);

            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileInvitationWrapper origoInvitationWrapper = JsonConvert.DeserializeObject<HidMobileInvitationWrapper>(responseString);
            HidMobileInvitation origoInvitation = origoInvitationWrapper.Invitations?.FirstOrDefault();

            return GetMobileInvitation(origoInvitation);
        }

        /// <summary>
        /// Method to create an invitation.
        /// </summary>
        /// <param name="userId">The user Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The created invitation.</returns>
        public async Task<MobileInvitation> CreateInvitation(string userId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // The body always asks for an invitation code and sends the other flags as "N".
            StringContent content = new StringContent(ConstructCreateInvitationJson());
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/users/" + userId + "/invitation", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileInvitationWrapper origoInvitationWrapper = JsonConvert.DeserializeObject<HidMobileInvitationWrapper>(responseString);
            HidMobileInvitation origoInvitation = origoInvitationWrapper.Invitations?.FirstOrDefault();

            return GetMobileInvitation(origoInvitation);
        }

        /// <summary>
        /// Returns both the first invitation and the first credential in the response. Either half
        /// of the tuple is null when its list is missing or empty.
        /// </summary>
        public async Task<(MobileInvitation, Common.Interfaces.MobileCredential)> CreateInvitation(string userId, string partNumber, bool sendInvitationEmail, bool assignCredential, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            var content = new StringContent(ConstructCreateInvitationJson(sendInvitationEmail, assignCredential, partNumber));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/users/" + userId + "/invitation", content, cancellationToken);
            var origoResponseStringContent = await GetOrigoResponseStringContent(response);
            var wrappedHidMobileInvitationResult = JsonConvert.DeserializeObject<HidMobileInvitationWrapper>(origoResponseStringContent);
            return (GetMobileInvitation(wrappedHidMobileInvitationResult.Invitations?.FirstOrDefault()), GetMobileCredential(wrappedHidMobileInvitationResult.Credentials?.FirstOrDefault()));
        }

        /// <summary>
        /// Method to cancel an invitation.
        /// </summary>
        /// <param name="invitationId">The invitation Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The response of the request.</returns>
        public async Task CancelInvitation(string invitationId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Cancellation is a DELETE on the invitation resource. Only the error status of the
            // response matters.
            HttpResponseMessage response = await Client.DeleteAsync(CustomerId + "/invitation/" + invitationId, cancellationToken);

            await GetOrigoResponseStringContent(response);
        }

        /// <summary>
        /// Method to send an invitation.
        /// </summary>
        /// <param name="invitationId">The invitation Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The response of the request.</returns>
        public async Task SendInvitation(string invitationId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Posts with no content. The request itself asks for the invitation e-mail, and the
            // body of the reply is discarded.
            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/invitation/" + invitationId + "/email", null, cancellationToken);

            await GetOrigoResponseStringContent(response);
        }

        /// <summary>
        /// Method to get a device.
        /// </summary>
        /// <param name="deviceId">The device Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The Origo Device.</returns>
        public async Task<MobileDevice> GetDevice(string deviceId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Devices are addressed as credential containers.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/credential-container/" + deviceId, cancellationToken);

            HidMobileDeviceWrapper origoDeviceWrapper = JsonConvert.DeserializeObject<HidMobileDeviceWrapper>(await GetOrigoResponseStringContent(response));
            // The response is a wrapper list of devices, and only its first entry is mapped; an
            // empty list yields null.
            HidMobileDevice origoDevice = origoDeviceWrapper.Devices.FirstOrDefault();

            return GetMobileDevice(origoDevice);
        }

        public async Task<IEnumerable<string>> GetUserDevices(string userId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Same location-to-id reduction as the user searches, applied to a user's containers.
            // Returns null when Resources is missing.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/users/" + userId + "/credential-container", cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoUserListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var deviceIds = origoUserListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return deviceIds;
        }

        /// <summary>
        /// Method to delete a device.
        /// </summary>
        /// <param name="deviceId">The device Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The response of the request.</returns>
        public async Task DeleteDevice(string deviceId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Deletes the credential container identified by the device id; only the error status
            // is used.
            HttpResponseMessage response = await Client.DeleteAsync(CustomerId + "/credential-container/" + deviceId, cancellationToken);

            await GetOrigoResponseStringContent(response);
        }

        public async Task<Common.Interfaces.MobileCredential> IssueMobileId(string deviceId, bool assignCredential, string partNumber, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            StringContent content = new StringContent(ConstructIssueMobileIDJson(assignCredential, partNumber));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            // Unlike GetMobileId, the response is read as a single credential object, not as a
            // wrapper list.
            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/credential-container/" + deviceId + "/credential", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileCredential origoCredential = JsonConvert.DeserializeObject<HidMobileCredential>(responseString);

            return GetMobileCredential(origoCredential);
        }

        /// <summary>
        /// Method to get mobile id.
        /// </summary>
        /// <param name="credentialId">The credential Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The Origo Credential.</returns>
        public async Task<Common.Interfaces.MobileCredential> GetMobileId(string credentialId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // The response wraps a list of credentials, and the first one is mapped; an empty list
            // yields null.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/credential/" + credentialId, cancellationToken);

            HidMobileCredentialWrapper origoCredentialWrapper = JsonConvert.DeserializeObject<HidMobileCredentialWrapper>(await GetOrigoResponseStringContent(response));
            HidMobileCredential origoCredential = origoCredentialWrapper.Credentials.FirstOrDefault();

            return GetMobileCredential(origoCredential);
        }

        /// <summary>
        /// Method to revoke an credential.
        /// </summary>
        /// <param name="credentialId">The credential Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The response of the request.</returns>
        public async Task RevokeId(string credentialId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Revocation is a DELETE on the credential resource.
            HttpResponseMessage response = await Client.DeleteAsync(CustomerId + "/credential/" + credentialId, cancellationToken);

            await GetOrigoResponseStringContent(response);
        }

        public async Task<IEnumerable<string>> GetMobileIdsByDevice(string deviceId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Lists a container's credentials and returns their ids taken from each location's
            // last segment, or null when Resources is missing.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/credential-container/" + deviceId + "/credential", cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoMobileIDListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var mobileIDs = origoMobileIDListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return mobileIDs;
        }

        public async Task<IEnumerable<string>> GetMobileIdsByPartNumber(string partNumber, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Lists the credentials of one part number, reduced to ids the same way.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/part-number/" + partNumber + "/credential", cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoMobileIDListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var mobileIDs = origoMobileIDListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return mobileIDs;
        }

        /// <summary>
        /// Method to get all active mobile id.
        /// </summary>
        /// <param name="maxCount">The maximum number of mobile ID to return.</param>
        /// <param name="partNumberId">The part number Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A list of active mobile ID.</returns>
        public async Task<IEnumerable<string>> GetActiveMobileIds(int maxCount, string partNumberId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Filters on the provider's ISSUED status constant with a "starts with" match.
            // maxCount becomes the search count.
            StringContent content = new StringContent(ConstructMobileIdSearchJson(maxCount, HIDOrigoClientProvider.MobileCredentialStatus_ISSUED));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/part-number/" + partNumberId + "/credential/.search", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoMobileListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var mobileIDs = origoMobileListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return mobileIDs;
        }

        public async Task<IEnumerable<string>> GetRevokedMobileIds(int maxCount, string partNumberId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Same search as GetActiveMobileIds, with the REVOKED status constant in place of
            // ISSUED.
            StringContent content = new StringContent(ConstructMobileIdSearchJson(maxCount, HIDOrigoClientProvider.MobileCredentialStatus_REVOKED));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/part-number/" + partNumberId + "/credential/.search", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoMobileListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var mobileIDs = origoMobileListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return mobileIDs;
        }

        public async Task<IEnumerable<Common.Interfaces.MobileCredential>> GetAllMobileIds(int maxCount, string partNumberId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // The filter here excludes UNBOUND credentials rather than matching a single status.
            StringContent content = new StringContent(ConstructMobileIdSearchJsonForNotUnbound(maxCount));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/part-number/" + partNumberId + "/credential/.search", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            // Parsed as a raw JObject, because the record fields are read directly from each
            // resource instead of through a typed wrapper.
            var jsonObject = JObject.Parse(responseString);
            var resources = jsonObject["Resources"];

            var mobileCredentials = new List<Common.Interfaces.MobileCredential>();

            // A missing or non-array Resources value makes the cast null and the comparison false,
            // so an empty list is returned.
            if ((resources as JArray)?.Count > 0)
            {
                foreach (var mobileIdRecord in resources)
                {
                    // Each resource must carry id, partNumber, status and a numeric cardNumber. A
                    // missing field or non-numeric card number makes this throw.
                    mobileCredentials.Add(new Common.Interfaces.MobileCredential()
                    {
                        CardNumber = long.Parse(mobileIdRecord["cardNumber"].ToString()),
                        Id = mobileIdRecord["id"].ToString(),
                        PartNumber = mobileIdRecord["partNumber"].ToString(),
                        Status = mobileIdRecord["status"].ToString()
                    });
                }
            }

            return mobileCredentials;
        }

        /// <summary>
        /// Method to get all part numbers.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>A list of all part numbers.</returns>
        public async Task<IEnumerable<string>> GetAllPartNumbers(CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // Returns part-number ids from the location segments, or null when Resources is
            // missing.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/part-number", cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            HidMobileListResponse origoPartNumberListResponse = JsonConvert.DeserializeObject<HidMobileListResponse>(responseString);

            var partNumbers = origoPartNumberListResponse.Resources?.Select(x => x.Data?.Location)?
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Substring(x.LastIndexOf("/") + 1));

            return partNumbers;
        }

        /// <summary>
        /// Method to get part number details.
        /// </summary>
        /// <param name="partNumberId">The part number Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The Origo Part Number.</returns>
        public async Task<PartNumber> GetPartNumberDetails(string partNumberId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // The response is a wrapper list of part numbers; only the first is mapped.
            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/part-number/" + partNumberId, cancellationToken);

            HidPartNumberWrapper origoPartNumberWrapper = JsonConvert.DeserializeObject<HidPartNumberWrapper>(await GetOrigoResponseStringContent(response));
            HidPartNumber origoPartNumber = origoPartNumberWrapper.PartNumbers.FirstOrDefault();

            return GetPartNumber(origoPartNumber);
        }

        /// <summary>
        /// Method to get customer info.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>The Origo Customer Info.</returns>
        public async Task<CustomerInfo> GetCustomerInfo(CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            // The relative path is just the customer id. A null id becomes an empty path, which
            // requests the "…/customer/" base address itself.
            HttpResponseMessage response = await Client.GetAsync(CustomerId ?? "", cancellationToken);

            HidCustomer origoCustomer = JsonConvert.DeserializeObject<HidCustomer>(await GetOrigoResponseStringContent(response));

            return GetCustomerInfo(origoCustomer);
        }

        /// <summary>
        /// Method to register for callback.
        /// </summary>
        /// <param name="url">The url to receive the event.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The registration callback response.</returns>
        public async Task<string> RegisterForCalback(string url, CancellationToken cancellationToken)
        {
            // Returns the new registration's id, taken from the last segment of meta.location. A
            // response without meta or location throws.
            Ready.Wait(cancellationToken);

            StringContent content = new StringContent(ConstructJsonBodyForCallback(url));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            HttpResponseMessage response = await Client.PostAsync(CustomerId + "/callback-registration", content, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            var jsonObject = JObject.Parse(responseString);
            var location = jsonObject["meta"]["location"].ToString();

            return location.Substring(location.LastIndexOf("/") + 1);
        }

        /// <summary>
        /// Method to update a registered callback.
        /// </summary>
        /// <param name="callbackId">The callback Id.</param>
        /// <param name="url">The new URL.</param>
        /// <param name="cancellationToken"></param>
        public async Task UpdateCallback(string callbackId, string url, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            StringContent content = new StringContent(ConstructJsonBodyForCallback(url));
            content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(Configuration.ContentType);

            // Replaces the registration with a PUT carrying the same body shape used to create it.
            HttpResponseMessage response = await Client.PutAsync(CustomerId + "/callback-registration/" + callbackId, content, cancellationToken);

            await GetOrigoResponseStringContent(response);
        }

        /// <summary>
        /// Method to get a registered callback.
        /// </summary>
        /// <param name="callbackId">The callback Id.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The callback URL.</returns>
        public async Task<string> GetCallbackUrl(string callbackId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            HttpResponseMessage response = await Client.GetAsync(CustomerId + "/callback-registration/" + callbackId, cancellationToken);
            string responseString = await GetOrigoResponseStringContent(response);
            var jsonObject = JObject.Parse(responseString);

            // Searches the whole document for any property named callbackUrl, so its depth under
            // the schema-named object does not matter. The first match is used.
            var callbackUrls = jsonObject.Descendants().OfType<JProperty>().Where(p => p.Name == "callbackUrl").Select(p => p.Value);

            // With no callbackUrl property in the response, FirstOrDefault gives null and ToString
            // throws.
            return callbackUrls.FirstOrDefault().ToString();
        }
        
        /// <summary>
        /// Method to unregister a URL.
        /// </summary>
        /// <param name="callbackId">The callback Id.</param>
        /// <param name="cancellationToken"></param>
        public async Task UnregisterFromCallback(string callbackId, CancellationToken cancellationToken)
        {
            Ready.Wait(cancellationToken);

            HttpResponseMessage response = await Client.DeleteAsync(CustomerId + "/callback-registration/" + callbackId, cancellationToken);

            await GetOrigoResponseStringContent(response);
        }

        /// <summary>
        /// Setting the flag first makes the renewal loop stop retrying and exit when its canceled
        /// or failed delay returns.
        /// </summary>
        public void Dispose()
        {
            m_isDisposed = true;
            m_authCancellationTokenSource.Dispose();
            Client = null;
            Ready.Dispose();
        }

        /// <summary>
        /// Builds the create-user body: schemas, externalId, name, emails, the user-action object
        /// and meta. The Y/N flags are strings, so createInvitationCode true becomes "Y".
        /// </summary>
        private string ConstructCreateUserJson(string givenName, string familyName, Guid userExternalID, string email, string partNumber = null, bool createInvitationCode = false, bool assignCredential = false, bool sendInvitationEmail = false)
        {
            var mainJobject = new JObject();

            // The Guid is written as its string form when the object is serialized.
            var externalIdProperty = new JProperty("externalId", userExternalID);

            var nameObjectInsideNameProperty = new JObject { new JProperty("familyName", familyName), new JProperty("givenName", givenName) };

            var nameProperty = new JProperty("name", nameObjectInsideNameProperty);

            // Exactly one e-mail entry is sent, under "value".
            var emailsProperty = new JProperty("emails", new JArray(new JObject(new JProperty("value", email))));

            List<string> schemasList = new List<string> { m_userActionSchema, m_userSchema };

            var schemasPropertyObject = new JProperty("schemas", JArray.FromObject(schemasList));

            var objectInsideUserActionProperty = new JObject();

            var userActionProperty = new JProperty(m_userActionSchema, objectInsideUserActionProperty);

            var createInvitationCodeProperty = new JProperty("createInvitationCode", createInvitationCode ? "Y" : "N");

            var assignCredentialProperty = new JProperty("assignCredential", assignCredential ? "Y" : "N");

            var sendInvitationEmailProperty = new JProperty("sendInvitationEmail", sendInvitationEmail ? "Y" : "N");
            // Note: json format expects to have a non-NULL/empty value for "partNumber"
            var partNumberProperty = new JProperty("partNumber", partNumber ?? "");

            // Note: json format expects to have a non-NULL/empty value for "credential"
            var credentialProperty = new JProperty("credential", "");

            // The insertion order here is the order the properties appear in inside the
            // user-action object.
            objectInsideUserActionProperty.Add(createInvitationCodeProperty);
            objectInsideUserActionProperty.Add(sendInvitationEmailProperty);
            objectInsideUserActionProperty.Add(assignCredentialProperty);
            objectInsideUserActionProperty.Add(partNumberProperty);
            objectInsideUserActionProperty.Add(credentialProperty);

            // The resource type comes from configuration, unlike the callback body, which uses a
            // fixed value.
            var metaProperty = new JProperty("meta", new JObject(new JProperty("resourceType", Configuration.ResourceType)));

            mainJobject.Add(schemasPropertyObject);
            mainJobject.Add(externalIdProperty);
            mainJobject.Add(nameProperty);
            mainJobject.Add(emailsProperty);
            mainJobject.Add(userActionProperty);
            mainJobject.Add(metaProperty);

            // JObject.ToString writes indented JSON.
            return mainJobject.ToString();
        }

        /// <summary>
        /// Builds an invitation body with no user fields. createInvitationCode is always "Y", and
        /// only e-mail, assignment and part number vary.
        /// </summary>
        private string ConstructCreateInvitationJson(bool sendInvitationEmail = false, bool assignCredential = false, string partNumber = null)
        {
            var mainJobject = new JObject();

            List<string> schemasList = new List<string> { m_userActionSchema };

            var schemasPropertyObject = new JProperty("schemas", JArray.FromObject(schemasList));

            var objectInsideUserActionProperty = new JObject();

            var userActionProperty = new JProperty(m_userActionSchema, objectInsideUserActionProperty);

            var createInvitationCodeProperty = new JProperty("createInvitationCode", "Y");
            var sendInvitationEmailProperty = new JProperty("sendInvitationEmail", sendInvitationEmail ? "Y" : "N");
            var assignCredentialProperty = new JProperty("assignCredential", assignCredential ? "Y" : "N");

            // Note: json format expects to have a non-NULL/empty value for "partNumber"
            var partNumberProperty = new JProperty("partNumber", partNumber ?? "");

            // Note: json format expects to have a non-NULL/empty value for "credential"
            var credentialProperty = new JProperty("credential", "");

            objectInsideUserActionProperty.Add(createInvitationCodeProperty);
            objectInsideUserActionProperty.Add(sendInvitationEmailProperty);
            objectInsideUserActionProperty.Add(assignCredentialProperty);
            objectInsideUserActionProperty.Add(partNumberProperty);
            objectInsideUserActionProperty.Add(credentialProperty);

            var metaProperty = new JProperty("meta", new JObject(new JProperty("resourceType", Configuration.ResourceType)));

            mainJobject.Add(schemasPropertyObject);
            mainJobject.Add(userActionProperty);
            mainJobject.Add(metaProperty);

            return mainJobject.ToString();
        }

        /// <summary>
        /// Builds the body for issuing a credential to a container: only the assignment flag, part
        /// number and an empty credential, with no meta block.
        /// </summary>
        private string ConstructIssueMobileIDJson(bool assignCredential, string partNumber)
        {
            var mainJobject = new JObject();

            List<string> schemasList = new List<string> { m_userActionSchema };

            var schemasPropertyObject = new JProperty("schemas", JArray.FromObject(schemasList));

            var objectInsideUserActionProperty = new JObject();

            var userActionProperty = new JProperty(m_userActionSchema, objectInsideUserActionProperty);

            var assignCredentialProperty = new JProperty("assignCredential", assignCredential ? "Y" : "N");
            // Note: json format expects to have a non-NULL/empty value for "partNumber"
            var partNumberProperty = new JProperty("partNumber", partNumber ?? "");
            // Note: json format expects to have a non-NULL/empty value for "credential"
            var credentialProperty = new JProperty("credential", "");

            objectInsideUserActionProperty.Add(assignCredentialProperty);
            objectInsideUserActionProperty.Add(partNumberProperty);
            objectInsideUserActionProperty.Add(credentialProperty);

            mainJobject.Add(schemasPropertyObject);
            mainJobject.Add(userActionProperty);

            return mainJobject.ToString();
        }

        /// <summary>
        /// Builds a SCIM search for active users with an exact externalId match, sorted descending,
        /// from index 0, with at most 20 results.
        /// </summary>
        private string ConstructSearchUserByExternalIdJson(string externalId)
        {
            var mainJobject = new JObject();

            List<string> schemasList = new List<string> { m_searchSchema };

            var schemasPropertyObject = new JProperty("schemas", JArray.FromObject(schemasList));

            // Limits the returned attributes to the user's e-mails and the two name parts.
            List<string> attributesList = new List<string> { $"{m_userSchema}:emails", @"name.familyName", @"name.givenName" };

            var attributesPropertyObject = new JProperty("attributes", JArray.FromObject(attributesList));

            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled. a"b becomes a\"b and a\b becomes a\\b. A null id becomes null and is
            // written as an empty value in the filter.
            var escapedExternalId = externalId?.Replace("\\", "\\\\").Replace("\"", "\\\"");
            var filterProperty = new JProperty("filter", $@"status eq ""ACTIVE"" and externalId eq ""{escapedExternalId}""");

            var sortOrderProperty = new JProperty("sortOrder", "descending");

            // startIndex and count go out as JSON strings here, whereas the credential searches
            // below send count as a number.
            var startIndexProperty = new JProperty("startIndex", "0");

            var countProperty = new JProperty("count", "20");

            mainJobject.Add(schemasPropertyObject);
            mainJobject.Add(attributesPropertyObject);
            mainJobject.Add(filterProperty);
            mainJobject.Add(sortOrderProperty);
            mainJobject.Add(startIndexProperty);
            mainJobject.Add(countProperty);

            return mainJobject.ToString();
        }

        /// <summary>
        /// A null or empty status omits the filter, so the search then covers every credential of
        /// the part number.
        /// </summary>
        private string ConstructMobileIdSearchJson(int count, string mobileIdStatus = null)
        {
            var mainJobject = new JObject();

            List<string> schemasList = new List<string> { m_searchSchema };

            var schemasPropertyObject = new JProperty("schemas", JArray.FromObject(schemasList));

            List<string> attributesList = new List<string> { @"urn:hid:scim:api:ma:2.2:Credential:id", @"urn:hid:scim:api:ma:2.2:Credential:partNumber", @"urn:hid:scim:api:ma:2.2:Credential:cardNumber", @"referenceNumber", @"status" };

            var attributesPropertyObject = new JProperty("attributes", JArray.FromObject(attributesList));

            JProperty filterProperty = null;

            if (!string.IsNullOrEmpty(mobileIdStatus))
            {
                // "sw" is the SCIM starts-with operator, so the status given must be a prefix of
                // the stored status.
                filterProperty = new JProperty("filter", $@"status sw ""{mobileIdStatus}""");
            }

            var sortOrderProperty = new JProperty("sortOrder", "descending");

            var sortByProperty = new JProperty("sortBy", "id");

            // Written as a JSON number taken directly from the caller's maxCount.
            var countProperty = new JProperty("count", count);

            var startIndexProperty = new JProperty("startIndex", "0");

            mainJobject.Add(schemasPropertyObject);
            mainJobject.Add(attributesPropertyObject);
            if (filterProperty != null)
            {
                mainJobject.Add(filterProperty);
            }
            mainJobject.Add(sortOrderProperty);
            mainJobject.Add(sortByProperty);
            mainJobject.Add(countProperty);
            mainJobject.Add(startIndexProperty);

            return mainJobject.ToString();
        }

        /// <summary>
        /// Same attributes, sort and paging as ConstructMobileIdSearchJson, with a fixed "not equal
        /// UNBOUND" filter.
        /// </summary>
        private string ConstructMobileIdSearchJsonForNotUnbound(int count)
        {
            var mainJobject = new JObject();

            List<string> schemasList = new List<string> { m_searchSchema };

            var schemasPropertyObject = new JProperty("schemas", JArray.FromObject(schemasList));

            List<string> attributesList = new List<string> { @"urn:hid:scim:api:ma:2.2:Credential:id", @"urn:hid:scim:api:ma:2.2:Credential:partNumber", @"urn:hid:scim:api:ma:2.2:Credential:cardNumber", @"referenceNumber", @"status" };

            var attributesPropertyObject = new JProperty("attributes", JArray.FromObject(attributesList));

            var filterProperty = new JProperty("filter", @"status ne ""UNBOUND""");

            var sortOrderProperty = new JProperty("sortOrder", "descending");

            var sortByProperty = new JProperty("sortBy", "id");

            var countProperty = new JProperty("count", count);

            var startIndexProperty = new JProperty("startIndex", "0");

            mainJobject.Add(schemasPropertyObject);
            mainJobject.Add(attributesPropertyObject);

            // The filter is always present here, unlike the optional one in
            // ConstructMobileIdSearchJson.
            mainJobject.Add(filterProperty);
            
            mainJobject.Add(sortOrderProperty);
            mainJobject.Add(sortByProperty);
            mainJobject.Add(countProperty);
            mainJobject.Add(startIndexProperty);

            return mainJobject.ToString();
        }

        /// <summary>
        /// Builds the body shared by registering and updating a callback. The resource type is
        /// fixed to "CallbackRegistration" rather than read from configuration.
        /// </summary>
        private string ConstructJsonBodyForCallback(string callbackUrl)
        {
            var mainJobject = new JObject();

            List<string> schemasList = new List<string> { m_callbackRegistrationSchema };

            var schemasPropertyObject = new JProperty("schemas", JArray.FromObject(schemasList));

            var objectInsideCallbackRegistration = new JObject(new JProperty("callbackUrl", callbackUrl));

            var callbackRegistrationPropertyObject = new JProperty(m_callbackRegistrationSchema, objectInsideCallbackRegistration);

            var objectInsideMetadata = new JObject(new JProperty("resourceType", "CallbackRegistration"));

            var metadataProperty = new JProperty("meta", objectInsideMetadata);

            mainJobject.Add(schemasPropertyObject);
            mainJobject.Add(callbackRegistrationPropertyObject);
            mainJobject.Add(metadataProperty);

            return mainJobject.ToString();
        }

        /// <summary>
        /// UserName and Emails are read without a null check, so they must be present. The three
        /// collections below stay null when absent and skip null entries.
        /// </summary>
        private MobileUser GetMobileUser(HidMobileUser hidUser)
        {
            if (hidUser is null)
            {
                return null;
            }

            return new MobileUser()
            {
                Id = hidUser.Id,
                Status = hidUser.Status,
                Emails = hidUser.Emails.Select(x => x.Value),
                ExternalId = hidUser.ExternalId,
                FamilyName = hidUser.UserName.FamilyName,
                GivenName = hidUser.UserName.GivenName,
                Devices = hidUser.Devices?.Where(x => x != null).Select(x => GetMobileDevice(x)),
                UserInvitations = hidUser.UserInvitations?.Where(x => x != null).Select(x => GetMobileInvitation(x)),
                UnregisteredCredentials = hidUser.UnregisteredCredentials?.Where(x => x != null).Select(x => GetMobileCredential(x))
            };
        }

        /// <summary>
        /// Nested credentials go through GetMobileCredential. A null list stays null, and null
        /// entries are skipped.
        /// </summary>
        private MobileDevice GetMobileDevice(HidMobileDevice hidDevice)
        {
            if (hidDevice is null)
            {
                return null;
            }

            return new MobileDevice()
            {
                Id = hidDevice.Id,
                Status = hidDevice.Status,
                ApplicationVersion = hidDevice.ApplicationVersion,
                Credentials = hidDevice.Credentials?.Where(x => x != null).Select(x => GetMobileCredential(x))
            };
        }

        /// <summary>
        /// Copies the invitation fields one to one; a null input yields null.
        /// </summary>
        private MobileInvitation GetMobileInvitation(HidMobileInvitation hidInvitation)
        {
            if (hidInvitation is null)
            {
                return null;
            }

            return new MobileInvitation()
            {
                Id = hidInvitation.Id,
                Status = hidInvitation.Status,
                CreatedDate = hidInvitation.CreatedDate,
                ExpirationDate = hidInvitation.ExpirationDate,
                InvitationCode = hidInvitation.InvitationCode
            };
        }

        /// <summary>
        /// The source property PartnumberFriendlyName feeds PartNumberFriendlyName. Null input
        /// yields null.
        /// </summary>
        private Common.Interfaces.MobileCredential GetMobileCredential(HidMobileCredential hidCredential)
        {
            if (hidCredential is null)
            {
                return null;
            }

            return new Common.Interfaces.MobileCredential()
            {
                Id = hidCredential.Id,
                CardNumber = hidCredential.CardNumber,
                CredentialType = hidCredential.CredentialType,
                PartNumber = hidCredential.PartNumber,
                PartNumberFriendlyName = hidCredential.PartnumberFriendlyName,
                Status = hidCredential.Status
            };
        }

        /// <summary>
        /// ProgrammingData is read without a null check, so it must be present to supply the
        /// facility code and the format number.
        /// </summary>
        private PartNumber GetPartNumber(HidPartNumber hidPartNumber)
        {
            if (hidPartNumber is null)
            {
                return null;
            }

            return new PartNumber()
            {
                Id = hidPartNumber.Id,
                FriendlyName = hidPartNumber.FriendlyName,
                Name = hidPartNumber.Name,
                FacilityCode = hidPartNumber.ProgrammingData.FacilityCode,
                FormatNumber = hidPartNumber.ProgrammingData.FormatNumber,
                AvailableQuantity = hidPartNumber.AvailableQuantity
            };
        }

        /// <summary>
        /// Licenses must not be null. Only the first license is mapped, and an empty list leaves
        /// License null.
        /// </summary>
        private CustomerInfo GetCustomerInfo(HidCustomer hidCustomer)
        {
            if (hidCustomer is null)
            {
                return null;
            }

            return new CustomerInfo()
            {
                Id = hidCustomer.Id,
                Name = hidCustomer.Name,
                License = GetLicenseInfo(hidCustomer.Licenses.FirstOrDefault()),
                ActiveUsers = hidCustomer.ActiveUsers,
                PendingInvitations = hidCustomer.PendingInvitations,
                SubscriptionType = hidCustomer.SubscriptionType,
                TotalUsers = hidCustomer.TotalUsers
            };
        }

        /// <summary>
        /// Copies quantities, dates and state one to one; a null license yields null.
        /// </summary>
        private LicenseInfo GetLicenseInfo(HidLicenseInfo hidLicense)
        {
            if (hidLicense is null)
            {
                return null;
            }

            return new LicenseInfo()
            {
                Name = hidLicense.Name,
                AvailableQuantity = hidLicense.AvailableQuantity,
                ConsumedQuantity = hidLicense.ConsumedQuantity,
                PartNumber = hidLicense.PartNumber,
                StartDate = hidLicense.StartDate,
                EndDate = hidLicense.EndDate,
                State = hidLicense.State
            };
        }

        /// <summary>
        /// Every API method sends its response through here. A null response yields an empty
        /// string, and a failure status is turned into an exception.
        /// </summary>
        private async Task<string> GetOrigoResponseStringContent(HttpResponseMessage response)
        {
            if (response is null)
            {
                return string.Empty;
            }

            // The body is read before the status check, so an error's details can go into the
            // exception.
            string responseString = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                string detail;
                try
                {
                    // Uses the Detail field of a JSON error body. If the body is not JSON, or
                    // deserializes to null, the catch falls back to the raw text.
                    detail = JsonConvert.DeserializeObject<HidErrorResponse>(responseString).Detail;
                }
                catch
                {
                    detail = responseString;
                }
                // Carries the HTTP status code and the extracted detail to the caller.
                throw new HIDOrigoException(response.StatusCode, detail);
            }

            return responseString;
        }

        /// <summary>
        /// Puts the current token on each request, so that renewing it never changes headers that a send is reading.
        /// </summary>
        private class AuthorizationHandler : DelegatingHandler
        {
            /// <summary>
            /// A back-reference used only to read the owning client's current header at send time.
            /// </summary>
            private readonly HIDOrigoClient m_client;

            /// <summary>
            /// A new HttpClientHandler becomes the inner handler that performs the actual network
            /// I/O.
            /// </summary>
            public AuthorizationHandler(HIDOrigoClient client) : base(new HttpClientHandler())
            {
                m_client = client;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Overwrites any Authorization on the request with the value current at send time.
                // Before the first authentication this value is null, and no header is sent.
                request.Headers.Authorization = m_client.m_authorization;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
