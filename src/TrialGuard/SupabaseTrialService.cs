/*
 * Calls the check_trial RPC under the configured base URL, posting the app name, hardware id and
 * trial length as JSON. It reads is_valid and remaining_days from the first returned row. A
 * non-success status, an empty result, a missing property and the 10-second timeout all surface as
 * exceptions, which TrialManager turns into a network-error result.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TrialGuard;

internal class SupabaseTrialService : ITrialService
{
    /// <summary>
    /// Shared client used whenever none is injected, so repeated checks reuse one instance.
    /// </summary>
    private static readonly HttpClient DefaultHttpClient = new();
    private readonly HttpClient _http;
    private readonly TrialConfig _config;

    internal SupabaseTrialService(TrialConfig config, HttpClient? http = null)
    {
        _config = config;
        _http = http ?? DefaultHttpClient;
    }

    public async Task<TrialCheckResult> CheckAsync(string appName, string hardwareId, int trialDays)
    {
        // TrimEnd keeps a base URL ending in '/' from producing a double slash before "rest".
        var url = _config.SupabaseUrl.TrimEnd('/') + "/rest/v1/rpc/check_trial";
        var body = JsonSerializer.Serialize(new { p_app_name = appName, p_hardware_id = hardwareId, p_trial_days = trialDays });

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("apikey", _config.SupabaseAnonKey);
        request.Headers.Add("Authorization", "Bearer " + _config.SupabaseAnonKey);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // One token bounds the send and both body reads to 10 seconds in total, not 10 seconds
        // each.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var response = await _http.SendAsync(request, cts.Token);

        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync(cts.Token);
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {errBody}");
        }

        var content = await response.Content.ReadAsStringAsync(cts.Token);
        // The response is parsed as a JSON array, and only its first element is read.
        var rows = JsonSerializer.Deserialize<JsonElement[]>(content);

        if (rows is null || rows.Length == 0)
            throw new InvalidOperationException("check_trial returned no rows.");

        var row = rows[0];
        var isValid = row.GetProperty("is_valid").GetBoolean();
        var remainingDays = row.GetProperty("remaining_days").GetInt32();
        return new TrialCheckResult(isValid, remainingDays);
    }
}
