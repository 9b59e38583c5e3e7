// Stand-in of the HID Origo service (not the real service): its two token routes and the customer/{id}/... routes
// that HIDOrigoClient calls, on state in memory, with the customer, clients, part numbers and licence from origo.json.
// One extra route, POST /phone/redeem/{invitationCode}, plays the mobile app redeeming an invitation code.
using System.Text.Json;

namespace HidOrigo;

public static class OrigoStub
{
    /// <summary>Builds the stand-in; its own start and the tests both run what this returns.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        var app = builder.Build();
        var settings = JsonSerializer.Deserialize<OrigoSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "origo.json")), JsonSerializerOptions.Web);
        var origo = new Origo(settings, app.Logger);

        // One request at a time: the state is plain collections.
        var gate = new SemaphoreSlim(1, 1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var refusal = origo.Admit(context.Request);
                await (refusal is null ? next(context) : refusal.ExecuteAsync(context));
            }
            finally
            {
                gate.Release();
            }
        });

        app.MapPost("/authentication/customer/{customerId}/token", async (string customerId, HttpRequest request) =>
            origo.Token(await request.ReadFormAsync(), customerId == settings.Customer.Id ? settings.CustomerClient : null));
        app.MapPost("/authn/token", async (HttpRequest request) => origo.Token(await request.ReadFormAsync(), settings.LegacyClient));
        app.MapPost("/phone/redeem/{invitationCode}", origo.Redeem);

        var customer = app.MapGroup("/customer/{customerId}");
        customer.MapGet("", origo.Customer);
        customer.MapGet("/users", origo.AllUsers);
        customer.MapPost("/users", origo.CreateUser);
        customer.MapPost("/users/.search", origo.SearchUsers);
        customer.MapGet("/users/{id}", origo.GetUser);
        customer.MapDelete("/users/{id}", origo.DeleteUser);
        customer.MapPost("/users/{id}/invitation", origo.CreateInvitation);
        customer.MapGet("/users/{id}/credential-container", origo.UserDevices);
        customer.MapGet("/invitation/{id}", origo.GetInvitation);
        customer.MapDelete("/invitation/{id}", origo.CancelInvitation);
        customer.MapPost("/invitation/{id}/email", origo.SendInvitation);
        customer.MapGet("/credential-container/{id}", origo.GetDevice);
        customer.MapDelete("/credential-container/{id}", origo.DeleteDevice);
        customer.MapPost("/credential-container/{id}/credential", origo.IssueOnDevice);
        customer.MapGet("/credential-container/{id}/credential", origo.DeviceCredentials);
        customer.MapGet("/credential/{id}", origo.GetCredential);
        customer.MapDelete("/credential/{id}", origo.RevokeCredential);
        customer.MapGet("/part-number", origo.AllPartNumbers);
        customer.MapGet("/part-number/{id}", origo.GetPartNumber);
        customer.MapGet("/part-number/{id}/credential", origo.PartNumberCredentials);
        customer.MapPost("/part-number/{id}/credential/.search", origo.SearchPartNumberCredentials);
        customer.MapPost("/callback-registration", origo.RegisterCallback);
        customer.MapGet("/callback-registration/{id}", origo.GetCallback);
        customer.MapPut("/callback-registration/{id}", origo.UpdateCallback);
        customer.MapDelete("/callback-registration/{id}", origo.DeleteCallback);
        return app;
    }
}
