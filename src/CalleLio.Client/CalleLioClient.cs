/*
 * Sends the SDK's session calls to a backend as JSON POST requests. Each public method builds a
 * path, a header map and an anonymous body, then hands them to one private request method. That
 * method sends the request under a per-request timeout and turns a non-success status into a
 * CalleLioApiException carrying the status plus any error code and message found in the body;
 * otherwise it deserializes the body. Session creation authenticates with the configured
 * publishable key, while the other calls take a session id and a device session token.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalleLio.Client;

public sealed class CalleLioClient : ICalleLioSessionApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null members are left out of
    /// request bodies, so a null reason, payload or correlationId is omitted rather than sent as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly CalleLioConfig config;
    private readonly HttpClient _http;

    public CalleLioClient(CalleLioConfig config, HttpClient? httpClient = null)
    {
        this.config = config;
        // A client built here gets the configured timeout; a supplied client keeps its own
        // timeout, but RequestAsync still cancels at RequestTimeout.
        _http = httpClient ?? new HttpClient { Timeout = config.RequestTimeout };
    }

    public async Task<CreateSessionResponse> CreateSessionAsync(
        string? externalUserId = null,
        IReadOnlyDictionary<string, string>? deviceInfo = null,
        CancellationToken cancellationToken = default) =>
        await RequestAsync<CreateSessionResponse>("api/v1/sdk/sessions", new Dictionary<string, string>
        {
            ["x-callelio-key"] = config.PublishableKey
        }, new
        {
            protocolVersion = Protocol.CalleLioProtocol.Version,
            supportsControl = true,
            externalUserId,
            deviceInfo = deviceInfo ?? new Dictionary<string, string>()
        }, cancellationToken);

    /// <summary>
    /// Posts an empty JSON object; the response carries a fresh device token together with a device
    /// session token.
    /// </summary>
    public Task<DeviceTokenResponse> RefreshDeviceTokenAsync(
        string sessionId,
        string deviceSessionToken,
        CancellationToken cancellationToken = default) =>
        RequestAsync<DeviceTokenResponse>($"api/v1/sessions/{sessionId}/device-token", new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {deviceSessionToken}"
        }, new { }, cancellationToken);

    /// <summary>
    /// Like EndSessionAsync and PostEventAsync, the parsed JsonElement result is discarded and only
    /// success or an exception reaches the caller.
    /// </summary>
    public Task PostControlConsentAsync(
        string sessionId,
        string deviceSessionToken,
        string decision,
        string agentIdentity,
        CancellationToken cancellationToken = default) =>
        RequestAsync<JsonElement>($"api/v1/sessions/{sessionId}/control-consent", new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {deviceSessionToken}"
        }, new { decision, agentIdentity }, cancellationToken);

    public Task EndSessionAsync(
        string sessionId,
        string deviceSessionToken,
        string? reason = null,
        CancellationToken cancellationToken = default) =>
        RequestAsync<JsonElement>($"api/v1/sessions/{sessionId}/end", new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {deviceSessionToken}"
        }, new { reason }, cancellationToken);

    public Task PostEventAsync(
        string sessionId,
        string deviceSessionToken,
        string eventType,
        object? payload = null,
        string? correlationId = null,
        CancellationToken cancellationToken = default) =>
        RequestAsync<JsonElement>($"api/v1/sessions/{sessionId}/events", new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {deviceSessionToken}"
        }, new { eventType, payload, correlationId }, cancellationToken);

    private async Task<T> RequestAsync<T>(
        string path,
        Dictionary<string, string> headers,
        object body,
        CancellationToken cancellationToken)
    {
        // Relative resolution against BaseUrl: a base ending in "/v/" yields ".../v/api/v1/...",
        // but without the trailing slash the last base segment is replaced.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(config.BaseUrl, path))
        {
            Content = JsonContent.Create(body, options: Json)
        };
        // Headers are added without format checks, so the bearer value and the custom key header
        // go out exactly as built.
        foreach (var (key, value) in headers) request.Headers.TryAddWithoutValidation(key, value);

        using var timeout = new CancellationTokenSource(config.RequestTimeout);
        // The linked token fires on caller cancellation or after RequestTimeout, and it covers
        // both the send and the body reads.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var token = linked.Token;

        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // These defaults stand unless the body has an error object; for example, a 409 with
            // only error.code "x" gives code "x" and message "HTTP 409".
            var code = "http_error";
            var message = $"HTTP {(int)response.StatusCode}";
            try
            {
                var problem = await response.Content.ReadFromJsonAsync<JsonElement>(Json, token).ConfigureAwait(false);
                if (problem.TryGetProperty("error", out var error))
                {
                    if (error.TryGetProperty("code", out var c)) code = c.GetString() ?? code;
                    if (error.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
                }
            }
            catch (JsonException) { }
            throw new CalleLioApiException((int)response.StatusCode, code, message);
        }
        // A JSON null body deserializes to null for the response records and is reported as
        // empty_response.
        return await response.Content.ReadFromJsonAsync<T>(Json, token).ConfigureAwait(false)
            ?? throw new CalleLioApiException((int)response.StatusCode, "empty_response", "Empty response body");
    }
}
