namespace CalleLio.Client.Protocol;

/// <summary>
/// Chord invocation (client→host). Wire id `key.invoke`.
/// Spec: <c>spec/protocol.md#all-message-types</c>.
/// </summary>
public sealed record KeyInvokePayload(string Chord) : WirePayload
{
    /// <summary>
    /// Returned as the wire type id; the host matches on this exact string.
    /// </summary>
    public override string Type => "key.invoke";
}
