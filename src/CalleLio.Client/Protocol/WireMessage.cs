namespace CalleLio.Client.Protocol;

/// <summary>
/// A complete on-the-wire frame: an envelope plus its typed payload. Produced by
/// <see cref="WireCodec.Decode"/> and consumed by <see cref="WireCodec.Encode"/>.
/// </summary>
public sealed record WireMessage(WireEnvelope Envelope, WirePayload Payload);
