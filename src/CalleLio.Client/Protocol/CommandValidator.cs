using System.Globalization;

namespace CalleLio.Client.Protocol;

public sealed record ValidationContext(
    string SessionId,
    string SenderIdentity,
    ConsentLevel Consent,
    string ControllerIdentity,
    int CurrentLayoutRevision);

/// <summary>
/// A failed result defaults to Rejected and not silent, so only Ok needs setting.
/// </summary>
public sealed record ValidationResult(
    bool Ok,
    AckStatus AckStatus = AckStatus.Rejected,
    string? Reason = null,
    bool Silent = false)
{
    /// <summary>
    /// Shared instance; records are immutable, so reusing it is fine.
    /// </summary>
    public static readonly ValidationResult Success = new(true);
}

/// <summary>
/// Inbound command validation per protocol.md §11.4. Pure logic: the caller supplies the current
/// authorization context and injects the clock. Anything that fails is rejected with a machine
/// code.
/// </summary>
public sealed class CommandValidator
{
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _clockSkew;
    private readonly int _dupCacheSize;

    private readonly Queue<string> _seenOrder = new();
    private readonly HashSet<string> _seen = new();

    // Last accepted sequence per (sender, lane). Commands must be strictly increasing.
    private readonly Dictionary<string, long> _lastSequence = new();

    /// <param name="clockSkew">Tolerance for sent_at / expires_at against the injected clock.</param>
    public CommandValidator(Func<DateTimeOffset>? now = null, TimeSpan? clockSkew = null, int dupCacheSize = 512)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _clockSkew = clockSkew ?? TimeSpan.FromSeconds(10);
        _dupCacheSize = dupCacheSize;
    }

    public ValidationResult Validate(WireMessage message, ValidationContext context)
    {
        // Failures on lossy commands are reported as silent.
        var silent = !message.Payload.Reliable;
        ValidationResult Fail(string reason, AckStatus status = AckStatus.Rejected) =>
            new(false, status, reason, silent);

        var envelope = message.Envelope;

        // Only version 1 is accepted; any other value is rejected before session or duplicate
        // checks.
        if (envelope.ProtocolVersion != CalleLioProtocol.Version)
            return Fail("protocol_version_mismatch");

        if (envelope.SessionId != context.SessionId)
            return Fail("session_mismatch");

        // A known command ID is rejected even if its sequence would pass, so re-sent IDs never
        // reach the consent checks.
        if (_seen.Contains(envelope.CommandId))
            return Fail("duplicate_command");

        if (!TryParseIso(envelope.SentAt, out var sentAt) || !TryParseIso(envelope.ExpiresAt, out var expiresAt))
            return Fail("invalid_timestamp");

        var now = _now();
        // Both bounds widen by the skew: with 10 s skew, a command that expired 9 s ago still
        // passes, one sent 9 s ahead also passes.
        if (expiresAt < now - _clockSkew)
            return Fail("expired");
        // A command dated in the future is a clock/authenticity anomaly (protocol.md §11.1 clock skew).
        if (sentAt > now + _clockSkew)
            return Fail("sent_in_future");

        // Replay: sequence must be strictly greater than the last accepted one for this sender+lane.
        var floorKey = context.SenderIdentity + "#" + (message.Payload.Reliable ? "reliable" : "lossy");
        // Reliable and lossy traffic keep separate floors, so sequence 5 on the lossy lane does
        // not block sequence 3 on the reliable lane.
        if (_lastSequence.TryGetValue(floorKey, out var last) && envelope.Sequence <= last)
            return Fail("sequence_replay");

        // Authorization & consent by command family.
        switch (message.Payload)
        {
            case KeyInvokePayload:
                if (context.Consent != ConsentLevel.Control)
                    return Fail("no_control_consent");
                if (context.ControllerIdentity is null || context.SenderIdentity != context.ControllerIdentity)
                    return Fail("not_controller");
                break;

            case ActionInvokePayload:
                if (context.Consent != ConsentLevel.Control)
                    return Fail("no_control_consent");
                if (context.ControllerIdentity is null || context.SenderIdentity != context.ControllerIdentity)
                    return Fail("not_controller");
                // Revision binding (§6.3): a revision mismatch means the element request was built
                // against a layout the host has already superseded — surface as stale_layout.
                if (envelope.LayoutRevision is not { } revision)
                    return Fail("missing_layout_revision");
                // Only this check reports StaleLayout; every other failure reports Rejected.
                if (revision != context.CurrentLayoutRevision)
                    return Fail("stale_layout", AckStatus.StaleLayout);
                break;
        }

        // State is recorded only after every check passes, so a rejected command neither consumes
        // its ID nor raises the sequence floor.
        Remember(envelope.CommandId);
        _lastSequence[floorKey] = envelope.Sequence;
        return ValidationResult.Success;
    }

    /// <summary>
    /// Clears the per-sender, per-lane sequence floors. Call this when a distinct peer session begins.
    /// </summary>
    public void ResetSequenceFloors() => _lastSequence.Clear();

    private void Remember(string commandId)
    {
        // Oldest IDs are evicted first; once more than the cache size have been accepted, an
        // evicted ID is no longer caught as a duplicate.
        if (_seenOrder.Count >= _dupCacheSize)
            _seen.Remove(_seenOrder.Dequeue());
        _seenOrder.Enqueue(commandId);
        _seen.Add(commandId);
    }

    /// <summary>
    /// Strings without an offset are read as UTC, and all results are shifted to UTC before
    /// comparison with the clock.
    /// </summary>
    private static bool TryParseIso(string value, out DateTimeOffset parsed) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed);
}
