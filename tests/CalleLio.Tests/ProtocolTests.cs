/*
 * Tests the protocol layer along three paths: the codec that builds, encodes and decodes wire
 * messages, the validator that accepts or rejects incoming commands against a session context, and
 * key chord parsing. The codec tests round-trip a sample of payloads and expect malformed JSON to
 * decode to null rather than throw. The validator tests run against a fixed clock, so age limits
 * and sequence checks are deterministic. A validator keeps its duplicate and sequence history
 * across calls, so several tests rely on the order of their calls.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using CalleLio.Client.Protocol;
using Xunit;

namespace CalleLio.Tests;

public class WireCodecTests
{
    /// <summary>
    /// Some payloads are built with their optional arguments left out, so the round trip covers
    /// fields that are both present and absent.
    /// </summary>
    public static TheoryData<WirePayload> Payloads => new()
    {
        new PointerMovePayload(0.25, 0.75),
        new ControlRequestedPayload("agent:a", "Ann", "help", "buttons"),
        new ControlRequestedPayload("agent:a"),
        new ControlGrantedPayload("agent:a"),
        new ControlRevokedPayload("agent:a"),
        new ActionInvokePayload(ActionOperation.SetValue, new NormalizedPoint(0.1, 0.2), 3, "name", JsonDocument.Parse("\"hi\"").RootElement),
        new ActionAckPayload("c1", AckStatus.StaleLayout, "save", "stale_layout", 12.5),
        new LayoutDeltaPayload(7, [new LayoutElement("save", new NormalizedRect(0.1, 0.2, 0.3, 0.4), "button", true, [ActionOperation.Activate, ActionOperation.Scroll], "Save")],
            [new KeyShortcut("Ctrl+S", "Save", false)]),
        new KeyInvokePayload("Ctrl+S"),
        new SessionEndPayload("agent", "done"),
        new QualityRequestPayload("saver"),
        new QualityStatePayload("saver", 854, 480, 8, 400_000, "applied", 3.5, 10, 2),
        new QualityStatePayload("nope", 0, 0, 0, 0, "rejected"),
        new ConsentStatePayload(true),
    };

    [Theory, MemberData(nameof(Payloads))]
    public void EveryPayloadRoundTrips(WirePayload payload)
    {
        // The message uses session s1, sequence 4 and layout revision 9, so the envelope carries
        // every optional field.
        var message = WireCodec.BuildMessage(payload, "s1", 4, layoutRevision: 9);
        var bytes = WireCodec.Encode(message);
        var decoded = WireCodec.Decode(bytes);
        Assert.NotNull(decoded);
        // Only the payload type is compared, because records holding lists or a JsonElement do not
        // compare their contents by value.
        Assert.Equal(payload.GetType(), decoded.Payload.GetType());
        Assert.Equal(message.Envelope, decoded.Envelope);
        // Re-encoding the decoded message must give the same JSON text, which covers the payload
        // fields the type check above cannot.
        Assert.Equal(Encoding.UTF8.GetString(bytes), Encoding.UTF8.GetString(WireCodec.Encode(decoded)));
    }

    /// <summary>
    /// A complete, valid envelope, so each malformed case below fails only because of the part it
    /// breaks.
    /// </summary>
    private const string Envelope = "\"protocolVersion\":1,\"sessionId\":\"s\",\"commandId\":\"c\",\"sequence\":1,\"sentAt\":\"2026-01-01T00:00:00Z\",\"expiresAt\":\"2026-01-01T00:00:05Z\"";

    /// <summary>
    /// The cases are, in order: text that is not JSON, a non-object root, a null type, a missing
    /// envelope, a missing payload, a string where a number is expected, an action.invoke with only
    /// an operation and a point, and an ack whose status is an unknown string.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1]")]
    [InlineData("{\"type\":null}")]
    [InlineData("{\"type\":\"pointer.move\",\"payload\":{\"x\":1,\"y\":1}}")]
    [InlineData("{\"type\":\"pointer.move\"," + Envelope + "}")]
    [InlineData("{\"type\":\"pointer.move\"," + Envelope + ",\"payload\":{\"x\":\"1\",\"y\":1}}")]
    [InlineData("{\"type\":\"action.invoke\"," + Envelope + ",\"payload\":{\"operation\":\"SetValue\",\"normalizedPoint\":{\"x\":0,\"y\":0}}}")]
    [InlineData("{\"type\":\"action.ack\"," + Envelope + ",\"payload\":{\"commandId\":\"c\",\"status\":\"done\"}}")]
    public void MalformedMessagesDecodeToNull(string json) => Assert.Null(WireCodec.Decode(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void UnknownTypeAndTolerantLayoutFields()
    {
        // An unrecognised type decodes to UnknownPayload and keeps its type string instead of
        // being treated as malformed.
        var unknown = WireCodec.Decode(Encoding.UTF8.GetBytes("{\"type\":\"future.thing\"," + Envelope + ",\"payload\":{}}"));
        Assert.Equal("future.thing", Assert.IsType<UnknownPayload>(unknown!.Payload).Type);

        // The element lists the unknown operation "zoom" and has no label, and the shortcut has no
        // enabled field.
        var layout = WireCodec.Decode(Encoding.UTF8.GetBytes("{\"type\":\"layout.delta\"," + Envelope + ",\"payload\":{\"revision\":2,\"elements\":[{\"id\":\"a\",\"rect\":{\"x\":0,\"y\":0,\"w\":1,\"h\":1},\"kind\":\"button\",\"enabled\":true,\"operations\":[\"activate\",\"zoom\"]}],\"shortcuts\":[{\"chord\":\"F5\",\"label\":\"Reload\"}]}}"));
        var payload = Assert.IsType<LayoutDeltaPayload>(layout!.Payload);
        // The unknown operation is dropped, and the lowercase name "activate" still maps to
        // Activate.
        Assert.Equal([ActionOperation.Activate], payload.Elements[0].Operations);
        // A shortcut with no enabled field decodes as enabled.
        Assert.True(payload.Shortcuts![0].Enabled);
        // An empty shortcut list comes back as null, so after a round trip an empty list and an
        // absent one look the same.
        Assert.Null(((LayoutDeltaPayload)WireCodec.Decode(WireCodec.Encode(WireCodec.BuildMessage(new LayoutDeltaPayload(1, [], []), "s", 1)))!.Payload).Shortcuts);
    }

    [Fact]
    public void TimestampsIgnoreTheCurrentCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // The culture uses a dot as its time separator, so any formatting that depends on culture
        // would show up in the asserted strings.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH") { DateTimeFormat = { TimeSeparator = "." } };
        try
        {
            var envelope = WireCodec.BuildMessage(new ConsentStatePayload(true), "s", 1, now: new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero)).Envelope;
            // Both timestamps are ISO 8601 with milliseconds and Z, and ExpiresAt is SentAt plus
            // five seconds.
            Assert.Equal(("2026-01-01T10:00:00.000Z", "2026-01-01T10:00:05.000Z"), (envelope.SentAt, envelope.ExpiresAt));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}

public class CommandValidatorTests
{
    /// <summary>
    /// A fixed clock, so the age of a message depends only on the age argument given to Message.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Session s1, control consent, both identities agent:a and layout revision 5, which matches
    /// Message's defaults, so an unmodified message passes.
    /// </summary>
    private static readonly ValidationContext Controlled = new("s1", "agent:a", ConsentLevel.Control, "agent:a", 5);

    /// <summary>
    /// SentAt is Now minus age, so a positive age makes a message older and a negative one puts it
    /// in the future.
    /// </summary>
    private static WireMessage Message(WirePayload payload, long sequence = 1, string session = "s1", int? revision = 5, TimeSpan? age = null) =>
        WireCodec.BuildMessage(payload, session, sequence, layoutRevision: revision, now: Now - (age ?? TimeSpan.Zero));

    private static readonly ActionInvokePayload Invoke = new(ActionOperation.Activate, new NormalizedPoint(0.5, 0.5), 0);

    public static TheoryData<WireMessage, ValidationContext, string, AckStatus, bool> Failures => new()
    {
        { Message(Invoke) with { Envelope = Message(Invoke).Envelope with { ProtocolVersion = 2 } }, Controlled, "protocol_version_mismatch", AckStatus.Rejected, false },
        { Message(Invoke, session: "other"), Controlled, "session_mismatch", AckStatus.Rejected, false },
        { Message(Invoke) with { Envelope = Message(Invoke).Envelope with { SentAt = "yesterday" } }, Controlled, "invalid_timestamp", AckStatus.Rejected, false },
        { Message(Invoke, age: TimeSpan.FromSeconds(16)), Controlled, "expired", AckStatus.Rejected, false },
        { Message(Invoke, age: TimeSpan.FromSeconds(-11)), Controlled, "sent_in_future", AckStatus.Rejected, false },
        { Message(Invoke), Controlled with { Consent = ConsentLevel.View }, "no_control_consent", AckStatus.Rejected, false },
        { Message(new KeyInvokePayload("F5")), Controlled with { Consent = ConsentLevel.View }, "no_control_consent", AckStatus.Rejected, false },
        { Message(Invoke), Controlled with { SenderIdentity = "agent:b" }, "not_controller", AckStatus.Rejected, false },
        { Message(new KeyInvokePayload("F5")), Controlled with { ControllerIdentity = null! }, "not_controller", AckStatus.Rejected, false },
        { Message(Invoke, revision: null), Controlled, "missing_layout_revision", AckStatus.Rejected, false },
        { Message(Invoke, revision: 4), Controlled, "stale_layout", AckStatus.StaleLayout, false },
        { Message(new PointerMovePayload(0, 0), session: "other"), Controlled, "session_mismatch", AckStatus.Rejected, true },
    };

    [Theory, MemberData(nameof(Failures))]
    public void EachRuleRejectsWithItsReason(WireMessage message, ValidationContext context, string reason, AckStatus status, bool silent)
    {
        var result = new CommandValidator(() => Now).Validate(message, context);
        // The whole result record is compared, so Ok, status, reason and silence are all checked
        // at once.
        Assert.Equal(new ValidationResult(false, status, reason, silent), result);
    }

    [Fact]
    public void SkewWidensBothBoundsAndViewersMayPoint()
    {
        var validator = new CommandValidator(() => Now);
        Assert.True(validator.Validate(Message(Invoke, age: TimeSpan.FromSeconds(14)), Controlled).Ok);
        // Sequence 2 is needed because sequence 1 was just accepted, and reusing it would be a
        // replay.
        Assert.True(validator.Validate(Message(Invoke, 2, age: TimeSpan.FromSeconds(-9)), Controlled).Ok);
        // A pointer move passes with view consent from a sender that is not the controller.
        Assert.True(validator.Validate(Message(new PointerMovePayload(0, 0)), Controlled with { Consent = ConsentLevel.View, SenderIdentity = "agent:b" }).Ok);
    }

    [Fact]
    public void DuplicatesAndReplaysAreCaughtPerLaneAndOnlyAfterSuccess()
    {
        var validator = new CommandValidator(() => Now);
        var first = Message(Invoke, 5);
        // A rejection does not record the command, so the same message then passes under control
        // consent.
        Assert.False(validator.Validate(first, Controlled with { Consent = ConsentLevel.View }).Ok);
        Assert.True(validator.Validate(first, Controlled).Ok);
        // The same command id gives duplicate_command, while a freshly built message with the same
        // sequence gives sequence_replay.
        Assert.Equal("duplicate_command", validator.Validate(first, Controlled).Reason);
        Assert.Equal("sequence_replay", validator.Validate(Message(Invoke, 5), Controlled).Reason);
        // A pointer move at sequence 1 is still accepted, so pointer moves keep their own sequence
        // floor apart from commands.
        Assert.True(validator.Validate(Message(new PointerMovePayload(0, 0), 1), Controlled).Ok);
        Assert.True(validator.Validate(Message(Invoke, 6), Controlled).Ok);
        validator.ResetSequenceFloors();
        // After the floors are reset, sequence 1 is accepted again, because this message has a new
        // command id.
        Assert.True(validator.Validate(Message(Invoke, 1), Controlled).Ok);
    }

    [Fact]
    public void DuplicateCacheEvictsTheOldestId()
    {
        // With a cache size of 2, accepting messages 2 and 3 pushes the first message's id out of
        // the cache.
        var validator = new CommandValidator(() => Now, dupCacheSize: 2);
        var first = Message(Invoke, 1);
        Assert.True(validator.Validate(first, Controlled).Ok);
        Assert.True(validator.Validate(Message(Invoke, 2), Controlled).Ok);
        Assert.True(validator.Validate(Message(Invoke, 3), Controlled).Ok);
        // The reset stops the sequence floor of 3 from rejecting the first message as a replay, so
        // the test reaches the duplicate check.
        validator.ResetSequenceFloors();
        Assert.True(validator.Validate(first, Controlled).Ok);
    }
}

public class KeyChordTests
{
    /// <summary>
    /// Modifier aliases such as control and Cmd map to canonical names, spaces and the empty
    /// segment from "++" are ignored, and key names take canonical case. Conflicting or unknown
    /// modifiers, function keys outside the accepted range (which includes F12 but not F0 or F25),
    /// VK_ names and chords with no key all give null.
    /// </summary>
    [Theory]
    [InlineData("shift+ctrl+a", "Ctrl+Shift+A")]
    [InlineData("Cmd + alt + f12", "Alt+Meta+F12")]
    [InlineData("control++pageup", "Ctrl+PageUp")]
    [InlineData("ESCAPE", "Escape")]
    [InlineData("Win+Cmd+A", null)]
    [InlineData("Ctrl+F25", null)]
    [InlineData("Ctrl+F0", null)]
    [InlineData("Hyper+A", null)]
    [InlineData("Ctrl+VK_1", null)]
    [InlineData(" + ", null)]
    public void NormalizesToCanonicalOrder(string text, string? expected) => Assert.Equal(expected, KeyChord.Normalize(text));

    [Fact]
    public void ForbiddenChordsMatchWithoutCase()
    {
        // Forbidden chords match whatever the case of the input.
        Assert.True(KeyChord.IsForbidden("alt+f4"));
        Assert.False(KeyChord.IsForbidden("Ctrl+S"));
        // TryParse accepts lowercase modifiers, and Has checks a modifier by its canonical name.
        Assert.True(KeyChord.TryParse("meta+shift+z", out var chord) && chord.Has("Meta") && chord.Has("Shift") && !chord.Has("Ctrl"));
    }
}
