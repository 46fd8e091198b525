namespace CalleLio.Client.Protocol;

/// <summary>
/// Catch-all for a wire `type` we don't recognize. v1 drops these (callers log and ignore);
/// preserved here so a tolerant reader can keep the original <c>wireType</c> for diagnostics.
/// Spec: <c>spec/protocol.md#compatibility-and-versioning</c>.
/// </summary>
public sealed record UnknownPayload(string WireType) : WirePayload
{
    /// <summary>
    /// Echoes the unrecognized wire type name, so diagnostics and re-encoding keep the name
    /// received.
    /// </summary>
    public override string Type => WireType;
}
