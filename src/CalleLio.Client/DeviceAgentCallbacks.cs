/*
 * Groups the handlers for agent events; only OnControlRequested is required, and the other
 * handlers default to null.
 */
using CalleLio.Client.Protocol;

namespace CalleLio.Client;

/// <summary>
/// OnLaser takes a nullable point, so its handler must accept null.
/// </summary>
public sealed record DeviceAgentCallbacks(
    Action<ControlRequestedPayload> OnControlRequested,
    Action<ConsentLevel, string>? OnConsentChanged = null,
    Action<NormalizedPoint?>? OnLaser = null,
    Action<string>? OnEnded = null,
    Action<string>? OnQualityRequested = null);
