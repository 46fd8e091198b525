/*
 * Defines touch gesture kinds and an async session API: create a session, optionally with an
 * external user id and device info, then refresh its token, post a consent decision or end it,
 * each passing the session id and device session token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalleLio.Client;

public enum TouchGesture
{
    Tap,
    Scroll,
    Drag,
}

public interface ICalleLioSessionApi
{
    Task<CreateSessionResponse> CreateSessionAsync(
        string? externalUserId = null,
        IReadOnlyDictionary<string, string>? deviceInfo = null,
        CancellationToken cancellationToken = default);

    Task<DeviceTokenResponse> RefreshDeviceTokenAsync(
        string sessionId,
        string deviceSessionToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The decision is a free-form string, and the agent identity may be null.
    /// </summary>
    Task PostControlConsentAsync(
        string sessionId,
        string deviceSessionToken,
        string decision,
        string? agentIdentity,
        CancellationToken cancellationToken = default);

    Task EndSessionAsync(
        string sessionId,
        string deviceSessionToken,
        string? reason = null,
        CancellationToken cancellationToken = default);
}
