/*
 * Defines message payload records, where each concrete type supplies a fixed type string that
 * names it and may override whether it needs reliable delivery. In the shown records only pointer
 * moves opt out of reliability.
 */
using System.Text.Json;

namespace CalleLio.Client.Protocol;

public abstract record WirePayload
{
    public abstract string Type { get; }

    /// <summary>
    /// Defaults to true, so a payload is reliable unless a subtype overrides this.
    /// </summary>
    public virtual bool Reliable => true;
}

public sealed record PointerMovePayload(double X, double Y) : WirePayload
{
    public override string Type => "pointer.move";

    public override bool Reliable => false;
}

public sealed record ControlRequestedPayload(
    string AgentIdentity,
    string? AgentName = null,
    string? Reason = null,
    string? ScopeSummary = null) : WirePayload
{
    public override string Type => "control.requested";
}

public sealed record ControlGrantedPayload(string AgentIdentity) : WirePayload
{
    public override string Type => "control.granted";
}

public sealed record ControlRevokedPayload(string AgentIdentity) : WirePayload
{
    public override string Type => "control.revoked";
}

public sealed record ActionInvokePayload(
    ActionOperation Operation,
    NormalizedPoint NormalizedPoint,
    int StateVersion,
    string? TargetHint = null,
    JsonElement? Value = null) : WirePayload
{
    public override string Type => "action.invoke";

    /// <summary>
    /// Returns the text only when Value holds a JSON string. A missing Value or any other kind
    /// yields null, so a number such as 42 gives null.
    /// </summary>
    public string? StringValue => Value is { ValueKind: JsonValueKind.String } value
        ? value.GetString()
        : null;
}

public sealed record ActionAckPayload(
    string CommandId,
    AckStatus Status,
    string? ActionId = null,
    string? Reason = null,
    double? LatencyMs = null) : WirePayload
{
    public override string Type => "action.ack";
}
