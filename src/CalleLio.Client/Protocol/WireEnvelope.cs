namespace CalleLio.Client.Protocol;

/// <summary>
/// Common envelope for every message on every lane (protocol.md §11.1).
/// </summary>
public sealed record WireEnvelope(
    int ProtocolVersion,
    string SessionId,
    string CommandId,
    long Sequence,
    string SentAt,
    string ExpiresAt,
    int? LayoutRevision);
