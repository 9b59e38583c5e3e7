// Stand-in of the HID Origo service (not the real service): its settings (origo.json) and the state it keeps in memory.
namespace HidOrigo;

public class OrigoSettings
{
    public CustomerSettings Customer { get; set; }
    /// <summary>Accepted at the customer IdP route (a client id whose part after the first '-' starts with 'o').</summary>
    public ClientSettings CustomerClient { get; set; }
    /// <summary>Accepted at the legacy IdP route.</summary>
    public ClientSettings LegacyClient { get; set; }
    public List<PartNumberSettings> PartNumbers { get; set; }
    public LicenseSettings License { get; set; }
}

public class CustomerSettings
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string SubscriptionType { get; set; }
}

public class ClientSettings
{
    public string Id { get; set; }
    public string Secret { get; set; }
}

/// <summary>A part number; its available quantity and next card number change as credentials are drawn from it.</summary>
public class PartNumberSettings
{
    public string Id { get; set; }
    public string PartNumber { get; set; }
    public string FriendlyName { get; set; }
    public string CredentialType { get; set; }
    public int AvailableQty { get; set; }
    public long NextNumber { get; set; }
    public long LastNumber { get; set; }
    public string FacilityCode { get; set; }
    public string FormatNumber { get; set; }
}

public class LicenseSettings
{
    public string Name { get; set; }
    public string PartNumber { get; set; }
    public int Quantity { get; set; }
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public string State { get; set; }
}

class User
{
    public long Id;
    public string ExternalId, FamilyName, GivenName, Status;
    public List<string> Emails;
}

class Invitation
{
    public long Id, UserId;
    public string Code, Status;
    public DateTime Created, Expires;
}

class Device
{
    public long Id, UserId;
    public string Status, ApplicationVersion;
}

class Credential
{
    public long Id, UserId;
    public long? DeviceId;
    public PartNumberSettings Part;
    public long CardNumber;
    public string Status;
}
