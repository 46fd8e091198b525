/*
 * Runs LiveSupportSession end to end against StubServerFixture, sharing an xlogo window. TestAgent
 * plays the remote side by posting encoded messages to the server's agent endpoints and decoding
 * what the agent received. The first test covers joining, rejecting and then granting control, and
 * action and key invokes with acks. It continues through a quality change, revoke and return,
 * preauthorization, a forced device drop with recovery, and an end sent by the agent. The second
 * test checks that StopAsync ends the session on the server and that a wrong key makes StartAsync
 * throw.
 */
using System.Drawing;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CalleLio.Client;
using CalleLio.Client.LiveKit;
using CalleLio.Client.Protocol;
using Xunit;

namespace CalleLio.Tests;

/// <summary>The agent's side, played through the stand-in server's agent endpoints.</summary>
public sealed class TestAgent(StubServerFixture server, string sessionId, string room, string identity = "agent:ann")
{
    /// <summary>
    /// Each send uses the next sequence number, starting at 1, for this agent instance.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// The message's topic is the payload Type; the layout revision is attached only when given.
    /// </summary>
    public Task SendAsync(WirePayload payload, int? revision = null) => server.AgentSendsAsync(room, identity,
        WireCodec.Encode(WireCodec.BuildMessage(payload, sessionId, ++_sequence, TimeSpan.FromMinutes(1), revision)), payload.Type);

    /// <summary>
    /// Every call re-reads the agent's full history, turns each "data" string back into bytes,
    /// decodes it and keeps payloads of type T.
    /// </summary>
    public async Task<List<T>> ReceivedAsync<T>() where T : WirePayload =>
        (await server.AgentReceivedAsync(room, identity)).Select(m => WireCodec.Decode(Encoding.UTF8.GetBytes(m.GetProperty("data").GetString()!))!.Payload).OfType<T>().ToList();

    /// <summary>Waits for the count-th message of that type that matches.</summary>
    public async Task<T> NextAsync<T>(int count = 1, Func<T, bool>? match = null) where T : WirePayload
    {
        // A null match accepts everything. count is 1-based, so count 2 returns the element at
        // index 1.
        async Task<List<T>> Matching() => (await ReceivedAsync<T>()).Where(match ?? (_ => true)).ToList();
        await DeviceAgentTests.Until(() => Matching().Result.Count >= count);
        return (await Matching())[count - 1];
    }
}

public class LiveSupportSessionTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private async Task<JsonElement> Recorded(string sessionId) => await server.Http.GetFromJsonAsync<JsonElement>($"stub/sessions/{sessionId}");

    [Fact]
    public async Task AgentSessionRunsFromRequestToEnd()
    {
        using var window = new TestWindow(new Rectangle(330, 260, 300, 200));
        await using var session = new LiveSupportSession(server.BaseUrl, "pk_test_local");
        var clicks = new List<string>();
        // The submit rect (0.1, 0.7, 0.3, 0.2) spans x 0.1 to 0.4 and y 0.7 to 0.9, so the invoke
        // point (0.2, 0.8) lands on it.
        session.Registry.Register(new ActionDefinition("submit", _ => { clicks.Add("submit"); return Task.FromResult(ActionResult.Ok); }, Label: "Submit"));
        session.Registry.UpdateRect("submit", new NormalizedRect(0.1, 0.7, 0.3, 0.2));
        session.Registry.RegisterShortcut(new KeyShortcutDefinition("Ctrl+S", "Save", () => { clicks.Add("save"); return Task.FromResult(ActionResult.Ok); }));
        var events = new List<string>();
        // Session events can fire off the test thread, so Log and Saw both lock events.
        void Log(string entry) { lock (events) events.Add(entry); }
        session.AgentJoined += (id, name) => Log($"joined {id} {name}");
        session.ControlRequested += request => Log("requested " + request.AgentIdentity);
        session.ConsentChanged += (level, who) => Log($"consent {level} {who}");
        session.QualityChanged += state => Log($"quality {state.Profile} {state.Width}");
        session.Reconnecting += () => Log("reconnecting");
        session.Reconnected += () => Log("reconnected");
        session.Ended += reason => Log("ended " + reason);
        bool Saw(string entry) { lock (events) return events.Contains(entry); }

        await session.StartAsync();
        var room = (await Recorded(session.SessionId)).GetProperty("roomName").GetString()!;
        // Masks set before sharing begins already black out the left half of the first frames
        // checked.
        session.SetMasks([new NormalizedRect(0, 0, 0.5, 1)]);
        await session.BeginSharingAsync(window.Handle);
        // The auto profile reports width 300 here, the window's full width.
        await DeviceAgentTests.Until(() => Saw("quality auto 300"));
        using (var frame = await server.NextFrameAsync(room))
            Assert.Equal((true, false), (frame.GetPixel(145, 5).IsBlack(), frame.GetPixel(155, 5).IsBlack()));
        var agent = new TestAgent(server, session.SessionId, room);
        await server.AgentJoinsAsync(room, "agent:ann", "Ann");
        await DeviceAgentTests.Until(() => Saw("joined agent:ann Ann"));

        await agent.SendAsync(new ControlRequestedPayload("agent:ann"));
        await DeviceAgentTests.Until(() => Saw("requested agent:ann"));
        // The rejection and the grant are both recorded on the server; the consents check further
        // down expects rejected first.
        await session.RejectControlAsync("agent:ann");
        await session.GrantControlAsync("agent:ann");
        Assert.Equal("agent:ann", (await agent.NextAsync<ControlGrantedPayload>()).AgentIdentity);

        var revision = session.Registry.Revision;
        await agent.SendAsync(new ActionInvokePayload(ActionOperation.Activate, new NormalizedPoint(0.2, 0.8), 0), revision);
        await agent.SendAsync(new KeyInvokePayload("Ctrl+S"));
        await agent.SendAsync(new ActionInvokePayload(ActionOperation.Activate, new NormalizedPoint(0.2, 0.8), 0), revision - 1);
        await agent.NextAsync<ActionAckPayload>(3);
        var acks = (await agent.ReceivedAsync<ActionAckPayload>()).Select(a => (a.Status, a.ActionId)).ToList();
        // Acks are sorted by status, then by action id descending, so the check does not depend on
        // the order they arrive in.
        Assert.Equal([(AckStatus.Succeeded, "submit"), (AckStatus.Succeeded, "key:Ctrl+S"), (AckStatus.StaleLayout, null)], acks.OrderBy(a => a.Status).ThenByDescending(a => a.ActionId));
        // Both handlers ran once; the stale invoke triggered no handler.
        Assert.Equal(["save", "submit"], clicks.Order());

        await agent.SendAsync(new QualityRequestPayload("saver"));
        // The match skips the earlier auto reports and waits for the saver state.
        var quality = await agent.NextAsync<QualityStatePayload>(match: state => state.Profile == "saver");
        Assert.Equal(("saver", 300, 8d), (quality.Profile, quality.Width, quality.Fps));

        await session.RevokeControlAsync();
        Assert.Equal("agent:ann", (await agent.NextAsync<ControlRevokedPayload>()).AgentIdentity);
        await session.ReturnControlAsync();
        // ReturnControlAsync sends a second ControlGrantedPayload to the same agent.
        await agent.NextAsync<ControlGrantedPayload>(2);
        Assert.Equal(["rejected", "granted", "revoked", "granted"], (await Recorded(session.SessionId)).GetProperty("consents").EnumerateArray().Select(c => c.GetProperty("decision").GetString()));
        session.SetControlPreauthorized(true);
        Assert.True((await agent.NextAsync<ConsentStatePayload>()).ControlPreauthorized);

        var published = (await server.TracksAsync(room)).Single().GetProperty("sid").GetString();
        // After this forced drop the session reconnects and consent is reported back at View with
        // an empty identity. Preauthorization is announced again as a second ConsentStatePayload.
        // A track with a new sid starts producing frames, and the saver profile is reported a
        // second time at width 300.
        await server.Http.DeleteAsync($"stub/rooms/{room}/participants/device:{session.SessionId}");
        await DeviceAgentTests.Until(() => Saw("reconnected"));
        Assert.True(Saw("consent View "));
        Assert.True((await agent.NextAsync<ConsentStatePayload>(2)).ControlPreauthorized);
        await DeviceAgentTests.Until(() => server.TracksAsync(room).Result.Any(t => t.GetProperty("sid").GetString() != published && t.GetProperty("frames").GetInt64() > 0));
        await DeviceAgentTests.Until(() => { lock (events) return events.Count(e => e == "quality saver 300") == 2; });

        // An agent-sent end with reason "resolved" reaches Ended as "resolved", and sharing has
        // stopped.
        await agent.SendAsync(new SessionEndPayload("agent", "resolved"));
        await DeviceAgentTests.Until(() => Saw("ended resolved"));
        Assert.False(session.IsSharing);
    }

    [Fact]
    public async Task StopEndsTheSessionOnTheServerAndAWrongKeyFailsTheStart()
    {
        var session = new LiveSupportSession(server.BaseUrl, "pk_test_local");
        await session.StartAsync();
        await session.StopAsync("user_stop");
        // Polled until the server's record shows the session as ended.
        await DeviceAgentTests.Until(() => Recorded(session.SessionId).Result.GetProperty("ended").GetBoolean());
        Assert.Equal("user_stop", (await Recorded(session.SessionId)).GetProperty("reason").GetString());

        await using var wrong = new LiveSupportSession(server.BaseUrl, "pk_wrong");
        // StartAsync lets the client's CalleLioApiException through, with the server's 401 status
        // and code intact.
        var error = await Assert.ThrowsAsync<CalleLioApiException>(() => wrong.StartAsync());
        Assert.Equal((401, "invalid_publishable_key"), (error.Status, error.Code));
    }
}
