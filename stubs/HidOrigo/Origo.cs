// Stand-in of the HID Origo service (not the real service): the state in memory and the answer of every route.
// Every answer is built from the state that earlier calls made; statuses are the client library's own constants.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Lantedor.AccessControl.MobileCredential.Common.HIDOrigo.HIDOrigoClientProvider;

namespace HidOrigo;

class Origo
{
    const string ScimJson = "application/scim+json";
    const string UserActive = "ACTIVE";
    const string InvitationSchema = "urn:hid:scim:api:ma:2.2:UserInvitation";
    const string DeviceSchema = "urn:hid:scim:api:ma:2.2:CredentialContainer";
    const string CredentialSchema = "urn:hid:scim:api:ma:2.2:Credential";
    const string PartNumberSchema = "urn:hid:scim:api:ma:2.2:PartNumber";
    const string UserActionSchema = "urn:hid:scim:api:ma:2.2:UserAction";
    const string CallbackSchema = "urn:hid:scim:api:ma:2.2:CallbackRegistration";
    static readonly Regex FilterClause = new(@"^(\S+)\s+(eq|ne|sw)\s+""((?:[^""\\]|\\.)*)""$", RegexOptions.IgnoreCase);

    readonly OrigoSettings settings;
    readonly ILogger logger;
    readonly Dictionary<string, DateTime> tokens = new();
    readonly Dictionary<long, User> users = new();
    readonly Dictionary<long, Invitation> invitations = new();
    readonly Dictionary<long, Device> devices = new();
    readonly Dictionary<long, Credential> credentials = new();
    readonly Dictionary<long, string> callbacks = new();
    long lastId = 100000;
    string location; // {scheme}://{host}/customer/{customerId}/ as the request being answered reached this service

    public Origo(OrigoSettings settings, ILogger logger)
    {
        this.settings = settings;
        this.logger = logger;
    }

    /// <summary>The refusal of a customer route without a token this service issued, or for another customer; else null.</summary>
    public IResult Admit(HttpRequest request)
    {
        location = $"{request.Scheme}://{request.Host}/customer/{settings.Customer.Id}/";
        if (!request.Path.StartsWithSegments("/customer", out var rest))
            return null;
        var authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization["Bearer ".Length..], out var expiry) || expiry < DateTime.UtcNow)
            return Error(401, "Missing, unknown or expired access token");
        var customerId = rest.Value.Trim('/').Split('/')[0];
        if (customerId != settings.Customer.Id)
            return NotFound("Customer", customerId);
        return null;
    }

    public IResult Token(IFormCollection form, ClientSettings client)
    {
        if (client is null || form["client_id"] != client.Id || form["client_secret"] != client.Secret || form["grant_type"] != "client_credentials")
            return Error(401, "Invalid client credentials");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = DateTime.UtcNow.AddSeconds(3600);
        return Results.Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
    }

    /// <summary>The phone app redeems an invitation code: a new device for the user takes the user's pending credentials.</summary>
    public IResult Redeem(string invitationCode)
    {
        var invitation = invitations.Values.FirstOrDefault(i => i.Code == invitationCode);
        if (invitation is null)
            return NotFound("Invitation code", invitationCode);
        if (invitation.Status != MobileInvitationStatus_PENDING)
            return Error(400, $"Invitation code {invitationCode} is {invitation.Status}");
        var device = new Device { Id = ++lastId, UserId = invitation.UserId, Status = MobileDeviceStatus_ACTIVE, ApplicationVersion = "1.0" };
        devices[device.Id] = device;
        invitation.Status = MobileInvitationStatus_ACKNOWLEDGED;
        foreach (var credential in WaitingForDevice(device.UserId))
        {
            credential.DeviceId = device.Id;
            credential.Status = MobileCredentialStatus_ISSUED;
        }
        return Json(DeviceJson(device), 201);
    }

    public IResult Customer()
    {
        var issued = credentials.Values.Count(c => c.Status == MobileCredentialStatus_ISSUED);
        var license = settings.License;
        return Json(new JsonObject
        {
            ["id"] = settings.Customer.Id,
            ["name"] = settings.Customer.Name,
            ["subscriptionType"] = settings.Customer.SubscriptionType,
            ["activeUsers"] = users.Values.Count(u => u.Status == UserActive),
            ["pendingInvitations"] = invitations.Values.Count(i => i.Status == MobileInvitationStatus_PENDING),
            ["totalUsers"] = users.Count,
            ["licenses"] = new JsonArray(new JsonObject
            {
                ["name"] = license.Name,
                ["partNumber"] = license.PartNumber,
                ["availableQty"] = license.Quantity - issued,
                ["consumedQty"] = issued,
                ["startDate"] = license.StartDate,
                ["endDate"] = license.EndDate,
                ["state"] = license.State
            })
        });
    }

    public IResult AllUsers() => List(users.Values.Select(UserJson));

    public IResult SearchUsers(JsonObject body) => Search(users.Values.Select(UserJson), body);

    public IResult GetUser(long id) => users.TryGetValue(id, out var user) ? Json(UserJson(user)) : NotFound("User", id);

    public IResult CreateUser(JsonObject body)
    {
        var action = body[UserActionSchema] as JsonObject;
        if (RefuseAction(action) is { } refusal)
            return refusal;
        var user = new User
        {
            Id = ++lastId,
            ExternalId = (string)body["externalId"],
            FamilyName = (string)body["name"]?["familyName"],
            GivenName = (string)body["name"]?["givenName"],
            Emails = body["emails"]?.AsArray().Select(e => (string)e?["value"]).ToList() ?? new List<string>(),
            Status = UserActive
        };
        users[user.Id] = user;
        Act(user, action);
        return Json(UserJson(user), 201);
    }

    public IResult DeleteUser(long id)
    {
        if (!users.Remove(id))
            return NotFound("User", id);
        foreach (var invitation in invitations.Values.Where(i => i.UserId == id).ToList())
            invitations.Remove(invitation.Id);
        foreach (var device in devices.Values.Where(d => d.UserId == id).ToList())
            devices.Remove(device.Id);
        foreach (var credential in credentials.Values.Where(c => c.UserId == id).ToList())
            credentials.Remove(credential.Id);
        return Results.NoContent();
    }

    public IResult CreateInvitation(long id, JsonObject body)
    {
        if (!users.TryGetValue(id, out var user))
            return NotFound("User", id);
        var action = body[UserActionSchema] as JsonObject;
        if (RefuseAction(action) is { } refusal)
            return refusal;
        var (invitation, credential) = Act(user, action);
        return Json(new JsonObject
        {
            [InvitationSchema] = Array(new[] { invitation }.OfType<Invitation>().Select(InvitationJson)),
            [CredentialSchema] = Array(new[] { credential }.OfType<Credential>().Select(CredentialJson))
        }, 201);
    }

    public IResult UserDevices(long id) =>
        users.ContainsKey(id) ? List(devices.Values.Where(d => d.UserId == id).Select(DeviceJson)) : NotFound("User", id);

    public IResult GetInvitation(long id)
    {
        if (!invitations.TryGetValue(id, out var invitation))
            return NotFound("Invitation", id);
        return Json(new JsonObject
        {
            [InvitationSchema] = new JsonArray(InvitationJson(invitation)),
            [CredentialSchema] = Array(WaitingForDevice(invitation.UserId).Select(CredentialJson))
        });
    }

    public IResult CancelInvitation(long id)
    {
        if (!invitations.TryGetValue(id, out var invitation))
            return NotFound("Invitation", id);
        invitation.Status = MobileInvitationStatus_CANCELLED;
        return Results.NoContent();
    }

    public IResult SendInvitation(long id)
    {
        if (!invitations.TryGetValue(id, out var invitation))
            return NotFound("Invitation", id);
        Mail(invitation);
        return Results.NoContent();
    }

    public IResult GetDevice(long id) =>
        devices.TryGetValue(id, out var device) ? Json(new JsonObject { [DeviceSchema] = new JsonArray(DeviceJson(device)) }) : NotFound("Credential container", id);

    public IResult DeleteDevice(long id)
    {
        if (!devices.Remove(id))
            return NotFound("Credential container", id);
        foreach (var credential in credentials.Values.Where(c => c.DeviceId == id))
            credential.Status = MobileCredentialStatus_REVOKED;
        return Results.NoContent();
    }

    public IResult IssueOnDevice(long id, JsonObject body)
    {
        if (!devices.TryGetValue(id, out var device))
            return NotFound("Credential container", id);
        var partNumber = (string)body[UserActionSchema]?["partNumber"];
        var part = FindPartNumber(partNumber);
        if (part is null)
            return NotFound("Part number", partNumber);
        return Json(CredentialJson(Draw(part, device.UserId, device.Id, MobileCredentialStatus_ISSUED)), 201);
    }

    public IResult DeviceCredentials(long id) =>
        devices.ContainsKey(id) ? List(credentials.Values.Where(c => c.DeviceId == id).Select(CredentialJson)) : NotFound("Credential container", id);

    public IResult GetCredential(long id) =>
        credentials.TryGetValue(id, out var credential) ? Json(new JsonObject { [CredentialSchema] = new JsonArray(CredentialJson(credential)) }) : NotFound("Credential", id);

    public IResult RevokeCredential(long id)
    {
        if (!credentials.TryGetValue(id, out var credential))
            return NotFound("Credential", id);
        credential.Status = MobileCredentialStatus_REVOKED;
        return Results.NoContent();
    }

    public IResult AllPartNumbers() => List(settings.PartNumbers.Select(PartNumberJson));

    public IResult GetPartNumber(string id) =>
        FindPartNumber(id) is { } part ? Json(new JsonObject { [PartNumberSchema] = new JsonArray(PartNumberJson(part)) }) : NotFound("Part number", id);

    public IResult PartNumberCredentials(string id) =>
        FindPartNumber(id) is { } part ? List(credentials.Values.Where(c => c.Part == part).Select(CredentialJson)) : NotFound("Part number", id);

    public IResult SearchPartNumberCredentials(string id, JsonObject body) =>
        FindPartNumber(id) is { } part ? Search(credentials.Values.Where(c => c.Part == part).Select(CredentialJson), body) : NotFound("Part number", id);

    public IResult RegisterCallback(JsonObject body)
    {
        var url = (string)body[CallbackSchema]?["callbackUrl"];
        if (string.IsNullOrEmpty(url))
            return Error(400, "callbackUrl is required");
        callbacks[++lastId] = url;
        return Json(CallbackJson(lastId), 201);
    }

    public IResult GetCallback(long id) => callbacks.ContainsKey(id) ? Json(CallbackJson(id)) : NotFound("Callback registration", id);

    public IResult UpdateCallback(long id, JsonObject body)
    {
        var url = (string)body[CallbackSchema]?["callbackUrl"];
        if (!callbacks.ContainsKey(id))
            return NotFound("Callback registration", id);
        if (string.IsNullOrEmpty(url))
            return Error(400, "callbackUrl is required");
        callbacks[id] = url;
        return Json(CallbackJson(id));
    }

    public IResult DeleteCallback(long id) => callbacks.Remove(id) ? Results.NoContent() : NotFound("Callback registration", id);

    /// <summary>The refusal of a UserAction that assigns a credential from an unknown part number; else null.</summary>
    IResult RefuseAction(JsonObject action)
    {
        var partNumber = (string)action?["partNumber"];
        return Yes(action, "assignCredential") && FindPartNumber(partNumber) is null ? NotFound("Part number", partNumber) : null;
    }

    /// <summary>Carries out a UserAction for the user: an invitation, a credential waiting for a device, the invitation e-mail.</summary>
    (Invitation, Credential) Act(User user, JsonObject action)
    {
        Invitation invitation = null;
        Credential credential = null;
        if (Yes(action, "createInvitationCode"))
        {
            var now = DateTime.UtcNow;
            var code = string.Join("-", Enumerable.Range(0, 4).Select(_ => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4)));
            invitation = new Invitation { Id = ++lastId, UserId = user.Id, Code = code, Status = MobileInvitationStatus_PENDING, Created = now, Expires = now.AddDays(2) };
            invitations[invitation.Id] = invitation;
        }
        if (Yes(action, "assignCredential"))
            credential = Draw(FindPartNumber((string)action["partNumber"]), user.Id, null, MobileCredentialStatus_ISSUE_INITIATED);
        if (Yes(action, "sendInvitationEmail") && invitation is not null)
            Mail(invitation);
        return (invitation, credential);
    }

    /// <summary>A new credential with the part number's next card number.</summary>
    Credential Draw(PartNumberSettings part, long userId, long? deviceId, string status)
    {
        var credential = new Credential { Id = ++lastId, UserId = userId, DeviceId = deviceId, Part = part, CardNumber = part.NextNumber++, Status = status };
        part.AvailableQty--;
        credentials[credential.Id] = credential;
        return credential;
    }

    /// <summary>The user's credentials not yet on a device.</summary>
    IEnumerable<Credential> WaitingForDevice(long userId) => credentials.Values.Where(c => c.UserId == userId && c.DeviceId is null);

    void Mail(Invitation invitation) =>
        logger.LogInformation("Invitation e-mail with code {Code} sent to {Emails}", invitation.Code, string.Join(", ", users[invitation.UserId].Emails));

    PartNumberSettings FindPartNumber(string idOrPartNumber) =>
        settings.PartNumbers.FirstOrDefault(p => p.Id == idOrPartNumber || p.PartNumber == idOrPartNumber);

    static bool Yes(JsonObject action, string name) => (string)action?[name] == "Y";

    JsonObject UserJson(User user) => Meta(new JsonObject
    {
        ["schemas"] = new JsonArray("urn:ietf:params:scim:schemas:core:2.0:User"),
        ["id"] = user.Id,
        ["externalId"] = user.ExternalId,
        ["name"] = new JsonObject { ["familyName"] = user.FamilyName, ["givenName"] = user.GivenName },
        ["emails"] = Array(user.Emails.Select(e => new JsonObject { ["value"] = e })),
        ["status"] = user.Status,
        [InvitationSchema] = Array(invitations.Values.Where(i => i.UserId == user.Id).Select(InvitationJson)),
        [DeviceSchema] = Array(devices.Values.Where(d => d.UserId == user.Id).Select(DeviceJson)),
        [CredentialSchema] = Array(WaitingForDevice(user.Id).Select(CredentialJson))
    }, "PACSUser", $"users/{user.Id}");

    JsonObject InvitationJson(Invitation invitation) => Meta(new JsonObject
    {
        ["id"] = invitation.Id,
        ["invitationCode"] = invitation.Code,
        ["status"] = invitation.Status,
        ["createdDate"] = invitation.Created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        ["expirationDate"] = invitation.Expires.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
    }, "UserInvitation", $"invitation/{invitation.Id}");

    JsonObject DeviceJson(Device device) => Meta(new JsonObject
    {
        ["id"] = device.Id,
        ["status"] = device.Status,
        ["applicationVersion"] = device.ApplicationVersion,
        [CredentialSchema] = Array(credentials.Values.Where(c => c.DeviceId == device.Id).Select(CredentialJson))
    }, "CredentialContainer", $"credential-container/{device.Id}");

    JsonObject CredentialJson(Credential credential) => Meta(new JsonObject
    {
        ["id"] = credential.Id,
        ["partNumber"] = credential.Part.PartNumber,
        ["partnumberFriendlyName"] = credential.Part.FriendlyName,
        ["status"] = credential.Status,
        ["credentialType"] = credential.Part.CredentialType,
        ["cardNumber"] = credential.CardNumber.ToString()
    }, "Credential", $"credential/{credential.Id}");

    JsonObject PartNumberJson(PartNumberSettings part) => Meta(new JsonObject
    {
        ["id"] = part.Id,
        ["partNumber"] = part.PartNumber,
        ["friendlyName"] = part.FriendlyName,
        ["availableQty"] = part.AvailableQty,
        ["nextNumber"] = part.NextNumber,
        ["lastNumber"] = part.LastNumber,
        ["programmingData"] = new JsonObject { ["facility code"] = part.FacilityCode, ["format_number"] = part.FormatNumber }
    }, "PartNumber", $"part-number/{part.Id}");

    JsonObject CallbackJson(long id) => Meta(new JsonObject
    {
        ["schemas"] = new JsonArray(CallbackSchema),
        ["id"] = id,
        [CallbackSchema] = new JsonObject { ["callbackUrl"] = callbacks[id] }
    }, "CallbackRegistration", $"callback-registration/{id}");

    JsonObject Meta(JsonObject resource, string resourceType, string path)
    {
        resource["meta"] = new JsonObject { ["resourceType"] = resourceType, ["location"] = location + path };
        return resource;
    }

    /// <summary>The resources that pass the search's filter (clauses "attr eq|ne|sw "value"" joined by "and"), at most its count.</summary>
    static IResult Search(IEnumerable<JsonObject> resources, JsonObject body)
    {
        var filter = (string)body["filter"];
        var clauses = string.IsNullOrWhiteSpace(filter)
            ? new List<Match>()
            : Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase).Select(c => FilterClause.Match(c)).ToList();
        if (clauses.Any(c => !c.Success))
            return Error(400, $"Unsupported filter: {filter}");
        var count = int.TryParse(body["count"]?.ToString(), out var n) ? n : int.MaxValue;
        return List(resources.Where(r => clauses.All(c => Holds(r, c))).Take(count));
    }

    static bool Holds(JsonObject resource, Match clause)
    {
        var actual = resource[clause.Groups[1].Value]?.ToString() ?? "";
        var value = Regex.Replace(clause.Groups[3].Value, @"\\(.)", "$1");
        return clause.Groups[2].Value.ToLowerInvariant() switch
        {
            "eq" => actual == value,
            "ne" => actual != value,
            _ => actual.StartsWith(value, StringComparison.Ordinal)
        };
    }

    static IResult List(IEnumerable<JsonObject> resources)
    {
        var items = Array(resources);
        return Json(new JsonObject
        {
            ["schemas"] = new JsonArray("urn:ietf:params:scim:api:messages:2.0:ListResponse"),
            ["totalResults"] = items.Count,
            ["itemsPerPage"] = items.Count,
            ["startIndex"] = 0,
            ["Resources"] = items
        });
    }

    static JsonArray Array(IEnumerable<JsonObject> items) => new(items.ToArray<JsonNode>());

    static IResult NotFound(string what, object id) => Error(404, $"{what} {id} not found");

    static IResult Error(int status, string detail) => Json(new JsonObject
    {
        ["schemas"] = new JsonArray("urn:ietf:params:scim:api:messages:2.0:Error"),
        ["status"] = status.ToString(),
        ["detail"] = detail
    }, status);

    static IResult Json(JsonNode node, int status = 200) => Results.Json(node, contentType: ScimJson, statusCode: status);
}
