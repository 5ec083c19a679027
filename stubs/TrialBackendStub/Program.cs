// Stand-in for the hosted trial backend, which can't be had here: it serves only the check_trial
// call that TrialGuard's SupabaseTrialService makes. Being a licence server's stand-in, it always
// refuses: a well-formed call answers one row with is_valid false and remaining_days 0. It makes
// no key and checks none: any apikey is taken.
// Start: dotnet run --project stubs/TrialBackendStub -- --urls http://127.0.0.1:54321
using System.Text.Json;

var app = WebApplication.Create(args);

app.MapPost("/rest/v1/rpc/check_trial", async (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Headers["apikey"]))
        return Results.Json(new { message = "No API key found in request" }, statusCode: 401);

    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        var root = body.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("p_app_name", out var appName) && appName.ValueKind == JsonValueKind.String
            && root.TryGetProperty("p_hardware_id", out var hardwareId) && hardwareId.ValueKind == JsonValueKind.String
            && root.TryGetProperty("p_trial_days", out var trialDays) && trialDays.ValueKind == JsonValueKind.Number)
            return Results.Json(new[] { new { is_valid = false, remaining_days = 0 } });
    }
    catch (JsonException)
    {
    }
    return Results.Json(new { message = "Malformed request body" }, statusCode: 400);
});

app.Run();
