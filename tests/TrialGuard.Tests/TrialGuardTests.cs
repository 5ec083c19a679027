using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TrialGuard;
using Xunit;

namespace TrialGuard.Tests;

public class TrialGuardTests
{
    private static TrialConfig Config(string url = "https://backend.test/") => new()
    {
        AppName = "CtrlScope",
        SupabaseUrl = url,
        SupabaseAnonKey = "anon-key",
        TrialDays = 5,
    };

    private static (SupabaseTrialService Service, FakeHandler Handler) Backend(HttpStatusCode status, string body)
    {
        var config = Config();
        var handler = new FakeHandler(status, body);
        return (new SupabaseTrialService(config, new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task ValidAnswerGivesActiveAndSendsTheCheckTrialCall()
    {
        var (service, handler) = Backend(HttpStatusCode.OK, """[{"is_valid":true,"remaining_days":3}]""");

        var result = await TrialManager.CheckCoreAsync(Config(), () => "hwid-1", service);

        Assert.Equal(TrialStatus.Active, result.Status);
        Assert.True(result.IsValid);
        Assert.Equal(3, result.RemainingDays);
        Assert.Contains("3", result.Message);

        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://backend.test/rest/v1/rpc/check_trial", request.Url);
        Assert.Equal("anon-key", request.ApiKey);
        Assert.Equal("Bearer anon-key", request.Authorization);
        using var body = JsonDocument.Parse(request.Body);
        Assert.Equal("CtrlScope", body.RootElement.GetProperty("p_app_name").GetString());
        Assert.Equal("hwid-1", body.RootElement.GetProperty("p_hardware_id").GetString());
        Assert.Equal(5, body.RootElement.GetProperty("p_trial_days").GetInt32());
    }

    [Fact]
    public async Task InvalidAnswerGivesExpiredWithZeroDaysWhateverTheBackendSaid()
    {
        var (service, _) = Backend(HttpStatusCode.OK, """[{"is_valid":false,"remaining_days":4}]""");

        var result = await TrialManager.CheckCoreAsync(Config(), () => "hwid", service);

        Assert.Equal(TrialStatus.Expired, result.Status);
        Assert.False(result.IsValid);
        Assert.Equal(0, result.RemainingDays);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, """{"message":"boom"}""")]
    [InlineData(HttpStatusCode.OK, "[]")]
    public async Task FailedOrEmptyAnswerGivesNetworkError(HttpStatusCode status, string body)
    {
        var (service, _) = Backend(status, body);

        var result = await TrialManager.CheckCoreAsync(Config(), () => "hwid", service);

        Assert.Equal(TrialStatus.NetworkError, result.Status);
        Assert.False(result.IsValid);
    }

    [Fact]
    public async Task UnreachableBackendGivesNetworkErrorThroughThePublicCheck()
    {
        // A loopback port that was just freed, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await TrialManager.CheckAsync(Config($"http://127.0.0.1:{port}"));

        Assert.Equal(TrialStatus.NetworkError, result.Status);
        Assert.Equal(0, result.RemainingDays);
    }

    [Theory]
    [InlineData(nameof(TrialConfig.AppName))]
    [InlineData(nameof(TrialConfig.SupabaseUrl))]
    [InlineData(nameof(TrialConfig.SupabaseAnonKey))]
    public async Task MissingConfigurationThrowsBeforeTheServiceIsCalled(string field)
    {
        var config = Config();
        typeof(TrialConfig).GetProperty(field)!.SetValue(config, "");
        var (service, handler) = Backend(HttpStatusCode.OK, """[{"is_valid":true,"remaining_days":3}]""");

        var error = await Assert.ThrowsAsync<ArgumentException>(() => TrialManager.CheckCoreAsync(config, () => "hwid", service));

        Assert.Contains(field, error.Message);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task HardwareIdFailureIsNotTurnedIntoNetworkError()
    {
        var (service, handler) = Backend(HttpStatusCode.OK, """[{"is_valid":true,"remaining_days":3}]""");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TrialManager.CheckCoreAsync(Config(), () => throw new InvalidOperationException("no hwid"), service));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void HardwareIdIsStableLowercaseSha256Hex()
    {
        var first = HwidGenerator.Generate();

        Assert.Matches("^[0-9a-f]{64}$", first);
        Assert.Equal(first, HwidGenerator.Generate());
    }

    internal sealed record SentRequest(HttpMethod Method, string Url, string? ApiKey, string? Authorization, string Body);

    internal sealed class FakeHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<SentRequest> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(new SentRequest(
                request.Method,
                request.RequestUri!.ToString(),
                request.Headers.TryGetValues("apikey", out var apiKey) ? apiKey.Single() : null,
                request.Headers.Authorization?.ToString(),
                await request.Content!.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }
}
