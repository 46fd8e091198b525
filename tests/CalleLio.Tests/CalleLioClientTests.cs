/*
 * Drives CalleLioClient over HTTP against the server from StubServerFixture, then reads the
 * server's stub/sessions record to confirm what arrived. The first test takes one session through
 * create, token refresh, consent, event and end. It checks that a refresh retires the earlier
 * device session token and that an ended session answers a refresh with 409. The second test
 * checks that a wrong publishable key and an unknown base path both surface as
 * CalleLioApiException carrying status, code and message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CalleLio.Client;
using Xunit;

namespace CalleLio.Tests;

public class CalleLioClientTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task SessionCallsRunAgainstTheSessionApi()
    {
        var client = new CalleLioClient(new CalleLioConfig(server.BaseUrl, "pk_test_local"));
        var session = await client.CreateSessionAsync("user-1", new Dictionary<string, string> { ["os"] = "test" });
        Assert.Equal(1, session.ProtocolVersion);
        Assert.Equal($"ws://{server.BaseUrl.Authority}/rtc", session.LivekitUrl);
        var refreshed = await client.RefreshDeviceTokenAsync(session.SessionId, session.DeviceSessionToken);
        Assert.Equal(session.RoomName, refreshed.RoomName);
        Assert.NotEqual(session.DeviceToken, refreshed.DeviceToken);
        // After the refresh the original DeviceSessionToken gets 401, so every later call in this
        // test uses refreshed.DeviceSessionToken.
        var old = await Assert.ThrowsAsync<CalleLioApiException>(() => client.PostEventAsync(session.SessionId, session.DeviceSessionToken, "note"));
        Assert.Equal((401, "invalid_device_session_token"), (old.Status, old.Code));

        var token = refreshed.DeviceSessionToken;
        await client.PostControlConsentAsync(session.SessionId, token, "granted", "agent:a");
        await client.PostEventAsync(session.SessionId, token, "note", new { text = "hi" }, "c1");
        await client.EndSessionAsync(session.SessionId, token, "user_stop");
        // The token accepted by EndSessionAsync a line earlier is now refused, because the session
        // itself has ended.
        var ended = await Assert.ThrowsAsync<CalleLioApiException>(() => client.RefreshDeviceTokenAsync(session.SessionId, token));
        Assert.Equal((409, "session_ended", "The session has ended."), (ended.Status, ended.Code, ended.Message));

        // The server's record holds the agent identity, event payload and end reason exactly as
        // the client posted them.
        var recorded = await server.Http.GetFromJsonAsync<JsonElement>($"stub/sessions/{session.SessionId}");
        Assert.Equal("agent:a", recorded.GetProperty("consents")[0].GetProperty("agentIdentity").GetString());
        Assert.Equal("hi", recorded.GetProperty("events")[0].GetProperty("payload").GetProperty("text").GetString());
        Assert.Equal("user_stop", recorded.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task ServerErrorsSurfaceAsApiExceptions()
    {
        var wrongKey = await Assert.ThrowsAsync<CalleLioApiException>(() => new CalleLioClient(new CalleLioConfig(server.BaseUrl, "pk_wrong")).CreateSessionAsync());
        Assert.Equal((401, "invalid_publishable_key"), (wrongKey.Status, wrongKey.Code));
        // A base URL under a path the API does not serve yields a 404 that carries no API error
        // code, so the exception falls back to the generic http_error code with message "HTTP
        // 404".
        var notJson = await Assert.ThrowsAsync<CalleLioApiException>(() => new CalleLioClient(new CalleLioConfig(new Uri(server.BaseUrl, "nowhere/"), "pk_test_local")).CreateSessionAsync());
        Assert.Equal((404, "http_error", "HTTP 404"), (notJson.Status, notJson.Code, notJson.Message));
    }
}
