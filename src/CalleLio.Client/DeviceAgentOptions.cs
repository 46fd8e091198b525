/*
 * Immutable settings record that pairs the transport, session id, action registry and callbacks
 * with timing defaults that init setters can override.
 */
using System;
using System.Collections.Generic;

namespace CalleLio.Client;

public sealed record DeviceAgentOptions(
    ICalleLioTransport Transport,
    string SessionId,
    ActionRegistry Registry,
    DeviceAgentCallbacks Callbacks)
{
    /// <summary>
    /// Defaults to 750 ms then 2.5 s; setting it replaces the whole list.
    /// </summary>
    public IReadOnlyList<TimeSpan> LateJoinerDelays { get; init; } =
    [
        TimeSpan.FromMilliseconds(750),
        TimeSpan.FromMilliseconds(2_500)
    ];

    public TimeSpan LaserHideDelay { get; init; } = TimeSpan.FromMilliseconds(1_500);
    public TimeSpan ControlLeaseDuration { get; init; } = TimeSpan.FromMinutes(10);
}
