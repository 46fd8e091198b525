namespace CalleLio.Client.Protocol;

/// <summary>
/// Graceful end (either side). Wire id `session.end`.
/// Spec: <c>spec/protocol.md#all-message-types</c>.
/// </summary>
public sealed record SessionEndPayload(string EndedBy, string? Reason = null) : WirePayload
{
    /// <summary>
    /// Either side may send this id, so both ends must match it exactly.
    /// </summary>
    public override string Type => "session.end";
}
