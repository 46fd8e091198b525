/*
 * Tests DeviceAgent against FakeTransport, an in-memory ICalleLioTransport that records what the
 * agent publishes and injects encoded messages as if a remote participant had sent them. Agent
 * builds and starts a DeviceAgent with a 10 ms late-joiner delay and a 50 ms laser-hide delay. It
 * uses a one-minute lease unless told otherwise, so timer-driven behaviour shows within a test.
 * The tests cover consent gating of action and key invokes, stale layout revisions, lease expiry,
 * preauthorization, quality requests and callbacks left out. Until is the shared polling helper
 * the LiveKit and session tests also use.
 */
using CalleLio.Client;
using CalleLio.Client.Protocol;
using Xunit;

namespace CalleLio.Tests;

public sealed class FakeTransport : ICalleLioTransport
{
    /// <summary>
    /// Sent is locked both when adding and in Of, because publishing can happen off the test
    /// thread, for example the delayed layout resend after Join.
    /// </summary>
    public readonly List<WirePayload> Sent = new();
    public event Action<byte[], string>? DataReceived;
    public event Action? ParticipantConnected;
    public event Action? Disconnected;

    public Task PublishDataAsync(byte[] data, bool reliable, string topic, CancellationToken cancellationToken = default)
    {
        // Every published byte array must decode. The assert ties the decoded Type to the topic
        // argument and Reliable to the reliable argument, so a mismatch fails inside the agent's
        // publish call.
        var message = WireCodec.Decode(data)!;
        Assert.Equal((message.Payload.Type, message.Payload.Reliable), (topic, reliable));
        lock (Sent) Sent.Add(message.Payload);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sequence is pre-incremented, so the first injected message carries 1 and each later one is
    /// one higher. Messages use session "s1", the optional layout revision, and sender "agent:a"
    /// unless one is given.
    /// </summary>
    public long Sequence;
    public void Receive(WirePayload payload, int? revision = null, string from = "agent:a") =>
        DataReceived?.Invoke(WireCodec.Encode(WireCodec.BuildMessage(payload, "s1", ++Sequence, layoutRevision: revision)), from);
    public void Join() => ParticipantConnected?.Invoke();
    public void Drop() => Disconnected?.Invoke();
    /// <summary>
    /// Returns a copy filtered by type, taken under the lock, so callers can enumerate it while the
    /// agent keeps publishing.
    /// </summary>
    public List<T> Of<T>() { lock (Sent) return Sent.OfType<T>().ToList(); }
}

public class DeviceAgentTests
{
    /// <summary>
    /// The condition is checked before each 20 ms delay, so an already-true condition returns at
    /// once. Once the deadline passes with the condition still false, it throws TimeoutException
    /// (default 10 seconds).
    /// </summary>
    internal static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
    }

    private static (DeviceAgent, FakeTransport, ActionRegistry) Agent(DeviceAgentCallbacks callbacks, TimeSpan? lease = null)
    {
        var transport = new FakeTransport();
        var registry = new ActionRegistry();
        // Start is called before the tuple is returned, so registry changes made right after
        // already publish layout deltas.
        var agent = new DeviceAgent(new DeviceAgentOptions(transport, "s1", registry, callbacks)
        { LateJoinerDelays = [TimeSpan.FromMilliseconds(10)], LaserHideDelay = TimeSpan.FromMilliseconds(50), ControlLeaseDuration = lease ?? TimeSpan.FromMinutes(1) });
        agent.Start();
        return (agent, transport, registry);
    }

    [Fact]
    public async Task AgentCommandsFlowThroughConsentRegistryAndAcks()
    {
        var events = new List<string>();
        var (agent, transport, registry) = Agent(new DeviceAgentCallbacks(r => events.Add("requested:" + r.AgentIdentity),
            (level, who) => events.Add($"{level}:{who}"), p => events.Add(p is null ? "laser:off" : "laser:on"), reason => events.Add("ended:" + reason)));
        registry.Register(new ActionDefinition("save", _ => Task.FromResult(ActionResult.Ok)));
        registry.UpdateRect("save", new NormalizedRect(0, 0, 0.5, 0.5));
        registry.RegisterShortcut(new KeyShortcutDefinition("Ctrl+S", "Save", () => Task.FromResult(ActionResult.Ok)));
        // Register, UpdateRect and RegisterShortcut each publish one layout delta, giving
        // revisions 1, 2 and 3.
        Assert.Equal([1, 2, 3], transport.Of<LayoutDeltaPayload>().Select(l => l.Revision));

        transport.Join();
        // A participant joining makes the agent resend the layout after the single 10 ms
        // late-joiner delay, which is the fourth delta.
        await Until(() => transport.Of<LayoutDeltaPayload>().Count == 4);
        transport.Receive(new PointerMovePayload(0.2, 0.3));
        // A single pointer move turns the laser on; with no further moves it is hidden 50 ms
        // later, which this waits for.
        await Until(() => events.Contains("laser:off"));
        transport.Receive(new ControlRequestedPayload("agent:a"));
        Assert.Contains("requested:agent:a", events);
        // Without consent, even a well-formed invoke at the current revision is refused with
        // reason no_control_consent.
        transport.Receive(new ActionInvokePayload(ActionOperation.Activate, new NormalizedPoint(0.1, 0.1), 0), registry.Revision);
        Assert.Equal("no_control_consent", Assert.Single(transport.Of<ActionAckPayload>()).Reason);

        agent.SetControlGranted("agent:a");
        Assert.Equal("agent:a", Assert.Single(transport.Of<ControlGrantedPayload>()).AgentIdentity);
        transport.Receive(new ActionInvokePayload(ActionOperation.Activate, new NormalizedPoint(0.1, 0.1), 0), registry.Revision);
        transport.Receive(new KeyInvokePayload("ctrl+s"));
        // Three commands follow. Point (0.1, 0.1) lies inside the save rect (0, 0, 0.5, 0.5) at
        // the current revision. "ctrl+s" matches the shortcut registered as "Ctrl+S", and its ack
        // keeps the sender's spelling. The last invoke carries a revision one behind, so it is
        // acked StaleLayout with no action id.
        transport.Receive(new ActionInvokePayload(ActionOperation.Activate, new NormalizedPoint(0.1, 0.1), 0), registry.Revision - 1);
        await Until(() => transport.Of<ActionAckPayload>().Count == 4);
        // Skip(1) drops the earlier no_control_consent ack. Acks may arrive in any order, so they
        // are sorted by ActionId: null first, then "key:ctrl+s", then "save".
        var acks = transport.Of<ActionAckPayload>().Skip(1).OrderBy(a => a.ActionId).ToList();
        Assert.Equal([(AckStatus.StaleLayout, null), (AckStatus.Succeeded, "key:ctrl+s"), (AckStatus.Succeeded, "save")], acks.Select(a => (a.Status, a.ActionId)));

        agent.SetControlRevoked();
        Assert.Equal("agent:a", Assert.Single(transport.Of<ControlRevokedPayload>()).AgentIdentity);
        transport.Receive(new SessionEndPayload("agent"));
        // The consent callback receives the level and identity: "Control:agent:a" on grant, and
        // "View:" with an empty identity after revoke.
        Assert.Equal(["requested:agent:a", "Control:agent:a", "View:"], events.Where(e => !e.StartsWith("laser")).Take(3));
        // SessionEndPayload from the agent is reported as "agent_end"; the transport dropping
        // afterwards is reported separately as "room_disconnected".
        Assert.Equal("ended:agent_end", events[^1]);
        transport.Drop();
        Assert.Equal("ended:room_disconnected", events[^1]);
        agent.Dispose();
        transport.Receive(new KeyInvokePayload("ctrl+s"));
        // After Dispose the injected key invoke is not acknowledged, so the ack count stays at
        // four.
        Assert.Equal(4, transport.Of<ActionAckPayload>().Count);
    }

    [Fact]
    public async Task LeaseExpiryRevokesControl()
    {
        var (agent, transport, _) = Agent(new DeviceAgentCallbacks(_ => { }), TimeSpan.FromMilliseconds(50));
        agent.SetControlGranted("agent:a");
        // With a 50 ms lease, consent falls back to View without SetControlRevoked being called.
        // One ControlRevokedPayload is still sent and ControllerIdentity is cleared.
        await Until(() => agent.Consent == ConsentLevel.View);
        Assert.Single(transport.Of<ControlRevokedPayload>());
        Assert.Null(agent.ControllerIdentity);
    }

    [Fact]
    public void ConsentStateAndQualityRequestsGoThroughTheAgent()
    {
        var profiles = new List<string>();
        var (agent, transport, _) = Agent(new DeviceAgentCallbacks(_ => { }, OnQualityRequested: profiles.Add));
        agent.SetControlPreauthorized(true);
        Assert.True(agent.ControlPreauthorized);
        // Changing preauthorization publishes exactly one ConsentStatePayload carrying the new
        // value.
        Assert.Equal(new ConsentStatePayload(true), Assert.Single(transport.Of<ConsentStatePayload>()));
        transport.Receive(new QualityRequestPayload("saver"));
        transport.Receive(new QualityRequestPayload("ultra"));
        // "saver" reaches OnQualityRequested, but "ultra" does not. It is answered directly with a
        // QualityStatePayload of zero size, fps and bitrate and status "rejected".
        Assert.Equal(["saver"], profiles);
        Assert.Equal(new QualityStatePayload("ultra", 0, 0, 0, 0, "rejected"), Assert.Single(transport.Of<QualityStatePayload>()));
        var state = new QualityStatePayload("saver", 854, 480, 8, 400_000);
        // ReportQuality publishes the given state unchanged; the record equality compares every
        // field.
        agent.ReportQuality(state);
        Assert.Equal(state, transport.Of<QualityStatePayload>()[^1]);
    }

    [Fact]
    public async Task OptionalCallbacksMayBeLeftOut()
    {
        var (agent, transport, _) = Agent(new DeviceAgentCallbacks(_ => { }));
        transport.Receive(new PointerMovePayload(0.5, 0.5));
        agent.SetControlGranted("agent:a");
        transport.Receive(new SessionEndPayload("agent"));
        await Task.Delay(100);
        // With only the required callback, the pointer move, grant and session end run without
        // throwing. The session end leaves consent at Control.
        Assert.Equal(ConsentLevel.Control, agent.Consent);
    }
}
