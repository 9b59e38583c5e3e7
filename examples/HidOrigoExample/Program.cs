// Calls the HID Origo client library as a caller does. Arguments: [url] [customerId] [clientId] [clientSecret];
// the defaults match the stand-in's settings (stubs/HidOrigo/origo.json) started on http://127.0.0.1:5080.
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Lantedor.AccessControl.MobileCredential.Common.HIDOrigo;

string Arg(int index, string fallback) => args.Length > index ? args[index] : fallback;

var url = Arg(0, "http://127.0.0.1:5080");
var configuration = new HidOrigoConfiguration
{
    BaseUrl = url,
    IdpUrl = url,
    LegacyIdpUrl = url,
    ContentType = "application/scim+json",
    ApplicationId = "HidOrigoExample",
    ApplicationVersion = "1.0",
    ResourceType = "PACSUser",
    ClientRequestTimeout = "30",
    ClientAuthenticationTimeout = "300"
};
var secret = new NetworkCredential(string.Empty, Arg(3, "origo-stand-in-secret")).SecurePassword;
using var client = HIDOrigoClientProvider.Create(configuration, Arg(1, "lantedor"), Arg(2, "LANTEDOR-ORIGO-CLIENT"), secret);
var cancellation = CancellationToken.None;

await client.AuthenticateClient(cancellation);

var customer = await client.GetCustomerInfo(cancellation);
Console.WriteLine($"Customer {customer.Id} '{customer.Name}' ({customer.SubscriptionType}): {customer.TotalUsers} users, {customer.ActiveUsers} active, {customer.PendingInvitations} pending invitations");
var license = customer.License;
Console.WriteLine($"Licence '{license.Name}' {license.PartNumber}: {license.ConsumedQuantity} consumed, {license.AvailableQuantity} available, {license.StartDate:yyyy-MM-dd} to {license.EndDate:yyyy-MM-dd}, {license.State}");

foreach (var partNumberId in await client.GetAllPartNumbers(cancellation))
{
    var part = await client.GetPartNumberDetails(partNumberId, cancellation);
    Console.WriteLine($"Part number {part.Id} {part.Name} '{part.FriendlyName}': {part.AvailableQuantity} available, facility code {part.FacilityCode}, format {part.FormatNumber}");
}

var externalId = Guid.NewGuid();
var user = await client.CreateUser("Ada", "Lovelace", externalId, "ada@example.com", true, false, true, null, cancellation);
var invitation = user.UserInvitations.First();
Console.WriteLine($"Created user {user.Id} {user.GivenName} {user.FamilyName} ({user.Status}), invitation {invitation.Id} code {invitation.InvitationCode} {invitation.Status} until {invitation.ExpirationDate:u}");

foreach (var found in await client.GetUsers(externalId.ToString(), cancellation))
{
    Console.WriteLine($"Found by external id {found.ExternalId}: user {found.Id} {found.GivenName} {found.FamilyName}, e-mail {string.Join(", ", found.Emails)}");
}
