/*
 * Runs one live support session. StartAsync creates the server session, builds a LiveKit room
 * transport and a device agent, and connects. BeginSharingAsync then publishes a window capture
 * into that room. Start, sharing, reconnect recovery and disposal all take the _lifecycle
 * semaphore in turn, while _disposeSync guards the stop flag, the device session token and the
 * permission generation counter. A control grant remembers the generation it read before its
 * network call, so a revoke, reconnect or stop that happens in between turns the grant into a
 * no-op. Stopping is one-way: StopLocal sets _stopping and cancels _lifetime, and both disposal
 * and the server end call are started at most once.
 */
using CalleLio.Client.Protocol;

namespace CalleLio.Client.LiveKit;

public class LiveSupportSession : IAsyncDisposable
{
    private readonly ICalleLioSessionApi _client;
    private readonly SemaphoreSlim _lifecycle = new SemaphoreSlim(1, 1);
    private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
    private readonly object _disposeSync = new object();
    private LiveKitRoomTransport _transport;
    private WindowCapturePublisher _capture;
    private DeviceAgent _agent;
    private IntPtr _hwnd;
    private volatile bool _stopping;
    private Task _disposeTask;
    private Task _serverCleanup;
    /// <summary>
    /// Bumped by RevokeControlAsync, StopLocal and HandleReconnecting. GrantControlAsync compares
    /// it before and after its consent call so that stale grants are dropped.
    /// </summary>
    private long _permissionGeneration;
    /// <summary>
    /// Replaced under _disposeSync whenever RefreshTokenAsync runs, so later consent and end calls
    /// use the latest value.
    /// </summary>
    private string _deviceSessionToken;
    private NormalizedRect[] _masks = Array.Empty<NormalizedRect>();
    /// <summary>
    /// Last quality profile sent by the agent. PublishAsync reapplies it to each new capture unless
    /// it is still "auto".
    /// </summary>
    private string _quality = "auto";
    public string SessionId { get; private set; }
    /// <summary>
    /// Turns false as soon as stopping begins, even while a capture object still exists.
    /// </summary>
    public bool IsSharing => !_stopping && _capture != null;
    public string LastControllerIdentity { get; private set; }
    public bool ControlPreauthorized => _agent?.ControlPreauthorized == true;
    public ActionRegistry Registry { get; } = new ActionRegistry();
    public Func<CaptureGeometry> GeometryProvider { get; set; }
    public event Action<string, string> AgentJoined;
    public event Action<ControlRequestedPayload> ControlRequested;
    public event Action<ConsentLevel, string> ConsentChanged;
    public event Action<NormalizedPoint?> Laser;
    public event Action Reconnecting;
    public event Action Reconnected;
    public event Action<string> Ended;
    public event Action<QualityStatePayload> QualityChanged;

    public LiveSupportSession(Uri baseUrl, string publishableKey): this(new CalleLioConfig(baseUrl, publishableKey)) { }
    public LiveSupportSession(CalleLioConfig config, HttpClient httpClient = null) { _client = new CalleLioClient(config, httpClient); }
    internal LiveSupportSession(ICalleLioSessionApi client) { _client = client; }

    public async Task StartAsync(string externalUserId = null)
    {
        await _lifecycle.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        // Any failure, including cancellation, stops locally, ends the server session with
        // "startup_failed", starts disposal and rethrows.
        try
        {
            // Repeated calls, or calls after a stop, return quietly instead of creating a second
            // server session.
            if (_stopping || SessionId != null) return;
            var session = await _client.CreateSessionAsync(externalUserId, new Dictionary<string, string>
            { ["model"] = "Windows WPF", ["os"] = Environment.OSVersion.VersionString, ["sdkVersion"] = "0.2.0", ["platform"] = "windows" }, _lifetime.Token).ConfigureAwait(false);
            SessionId = session.SessionId; _deviceSessionToken = session.DeviceSessionToken;
            // A disposal during the await cancels _lifetime, and throwing here sends control to
            // the catch, which tears down whatever was created.
            _lifetime.Token.ThrowIfCancellationRequested();
            // The transport is given RefreshTokenAsync as the way to obtain a fresh device token.
            _transport = new LiveKitRoomTransport(new LiveKitReconnectOptions(RefreshTokenAsync));
            _transport.AgentJoined += (id, name) => { if (!_stopping) AgentJoined?.Invoke(id, name); };
            _transport.Reconnecting += HandleReconnecting;
            // Runs without being awaited; RecoverAsync catches its own exceptions.
            _transport.Reconnected += () => { _ = RecoverAsync(); };
            // Agent callbacks drop control requests once stopping has begun. An end reason stops
            // locally, disposes and raises Ended. A quality profile is remembered and passed on to
            // any live capture.
            _agent = new DeviceAgent(new DeviceAgentOptions(_transport, session.SessionId, Registry, new DeviceAgentCallbacks(
                request => { if (!_stopping) ControlRequested?.Invoke(request); }, (level, controller) => ConsentChanged?.Invoke(level, controller), point => Laser?.Invoke(point),
                reason => { StopLocal(); _ = DisposeAsync(); Ended?.Invoke(reason); }, profile => { _quality = profile; _capture?.SetQuality(profile); })));
            _agent.Start();
            await _transport.ConnectAsync(session.LivekitUrl, session.DeviceToken, _lifetime.Token).ConfigureAwait(false);
            _lifetime.Token.ThrowIfCancellationRequested();
        }
        catch { StopLocal(); _ = CleanupServerAsync("startup_failed"); _ = DisposeAsync(); throw; }
        finally { _lifecycle.Release(); }
    }

    public async Task BeginSharingAsync(IntPtr hwnd)
    {
        await _lifecycle.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            // Ignored unless the session is connected and not already sharing.
            if (_stopping || _transport == null || _capture != null) return;
            _hwnd = hwnd;
            await PublishAsync().ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Creates and starts a capture for _hwnd. It stores the capture in _capture before the await
    /// so that StopLocal can reach it mid-start. Callers hold _lifecycle.
    /// </summary>
    private async Task PublishAsync()
    {
        var transport = _transport ?? throw new InvalidOperationException("Connect first.");
        var capture = new WindowCapturePublisher { GeometryProvider = GeometryProvider };
        _capture = capture;
        capture.SetMasks(_masks);
        capture.QualityChanged += state => { _agent?.ReportQuality(state); QualityChanged?.Invoke(state); };
        // Only "window_closed" ends the session; other failure reasons are ignored here.
        capture.CaptureFailed += reason => { if (reason == "window_closed") { _ = StopAsync(reason); } };
        await capture.StartAsync(transport.Room, _hwnd, 1600, 15, _lifetime.Token).ConfigureAwait(false);
        // A stop that arrived during startup is applied now. Otherwise a non-auto profile chosen
        // earlier is restored.
        if (_stopping) capture.StopPublishing(); else if (_quality != "auto") capture.SetQuality(_quality);
    }
    /// <summary>
    /// Copies the masks so later changes to the caller's collection have no effect, and keeps them
    /// for captures created during recovery.
    /// </summary>
    public void SetMasks(IEnumerable<NormalizedRect> masks) { _masks = masks.ToArray(); _capture?.SetMasks(_masks); }
    public void SetControlPreauthorized(bool value) { if (!_stopping) _agent?.SetControlPreauthorized(value); }
    public async Task GrantControlAsync(string agentIdentity)
    {
        if (_stopping || !IsSharing || SessionId == null || _deviceSessionToken == null) return;
        // Example: generation 3 is read here, and a revoke during the POST bumps it to 4. The
        // grant is then not applied locally, even though the server recorded it.
        var generation = Interlocked.Read(ref _permissionGeneration);
        await _client.PostControlConsentAsync(SessionId, _deviceSessionToken, "granted", agentIdentity, _lifetime.Token).ConfigureAwait(false);
        lock (_disposeSync)
        {
            if (_stopping || generation != _permissionGeneration) return;
            LastControllerIdentity = agentIdentity; _agent?.SetControlGranted(agentIdentity);
        }
    }
    public Task RejectControlAsync(string agentIdentity) => SessionId == null || _deviceSessionToken == null ? Task.CompletedTask : _client.PostControlConsentAsync(SessionId, _deviceSessionToken, "rejected", agentIdentity, _lifetime.Token);
    public async Task RevokeControlAsync()
    {
        string controller;
        // The generation bump, the read of the controller and the revoke happen together under the
        // lock, ahead of or after any grant's check. The server is told only if someone held
        // control, and a failure there is ignored.
        lock (_disposeSync) { Interlocked.Increment(ref _permissionGeneration); controller = _agent?.ControllerIdentity; _agent?.SetControlRevoked(); }
        if (controller != null && SessionId != null && _deviceSessionToken != null)
        {
            try { await _client.PostControlConsentAsync(SessionId, _deviceSessionToken, "revoked", controller, _lifetime.Token).ConfigureAwait(false); } catch { }
        }
    }
    /// <summary>
    /// Grants control again to the last agent that was granted it, with the same checks as
    /// GrantControlAsync.
    /// </summary>
    public Task ReturnControlAsync() => LastControllerIdentity == null ? Task.CompletedTask : GrantControlAsync(LastControllerIdentity);
    /// <summary>
    /// Disposes the agent under the lock, so a grant that finishes concurrently sees _stopping and
    /// returns. Cancelling _lifetime aborts pending awaits.
    /// </summary>
    private void StopLocal() { lock (_disposeSync) { _stopping = true; Interlocked.Increment(ref _permissionGeneration); _agent?.Dispose(); } _capture?.StopPublishing(); _lifetime.Cancel(); }
    /// <summary>
    /// Announces the end while the agent is still alive, then stops. Server cleanup and disposal
    /// continue in the background, and the returned task is already complete.
    /// </summary>
    public Task StopAsync(string reason = "user_stop") { _agent?.AnnounceEnd(reason); StopLocal(); _ = CleanupServerAsync(reason); _ = DisposeAsync(); return Task.CompletedTask; }
    /// <summary>
    /// Memoized in _serverCleanup, so the stop, startup-failure and dispose paths send the end call
    /// only once.
    /// </summary>
    private Task CleanupServerAsync(string reason) { lock (_disposeSync) { return SessionId == null || _deviceSessionToken == null ? Task.CompletedTask : (_serverCleanup ??= EndServerAsync(SessionId, _deviceSessionToken, reason)); } }
    /// <summary>
    /// Uses its own 10-second timeout because _lifetime is already cancelled on every path that
    /// reaches here. Errors are swallowed.
    /// </summary>
    private async Task EndServerAsync(string sessionId, string token, string reason)
    { try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)); await _client.EndSessionAsync(sessionId, token, reason, timeout.Token).ConfigureAwait(false); } catch { } }

    private async Task<string> RefreshTokenAsync(CancellationToken token)
    {
        if (SessionId == null) throw new InvalidOperationException("Session has not started.");
        var response = await _client.RefreshDeviceTokenAsync(SessionId, _deviceSessionToken, token).ConfigureAwait(false);
        lock (_disposeSync) _deviceSessionToken = response.DeviceSessionToken;
        return response.DeviceToken;
    }

    /// <summary>
    /// Runs after the transport reconnects. It disposes the old capture, republishes the same
    /// window, re-sends consent state and raises Reconnected. Cancellation ends it silently; any
    /// other failure ends the session with "republish_failed".
    /// </summary>
    private async Task RecoverAsync()
    {
        try
        {
            await _lifecycle.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            try
            {
                if (_stopping || _transport == null) return;
                if (_capture != null && _hwnd != IntPtr.Zero)
                {
                    await _capture.DisposeAsync().ConfigureAwait(false);
                    _capture = null;
                    await PublishAsync().ConfigureAwait(false);
                }
                if (!_stopping) { _agent?.AdvertiseConsentState(); Reconnected?.Invoke(); }
            }
            finally { _lifecycle.Release(); }
        }
        catch (OperationCanceledException) { }
        catch { StopLocal(); _ = DisposeAsync(); Ended?.Invoke("republish_failed"); }
    }

    public ValueTask DisposeAsync()
    {
        StopLocal();
        // Disposal starts once, and every caller shares the same task.
        lock (_disposeSync) return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }
    private async Task DisposeCoreAsync()
    {
        // Takes no token because _lifetime is already cancelled. It waits for any lifecycle call
        // in progress to release first.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            _ = CleanupServerAsync("disposed"); _agent?.Dispose(); _agent = null;
            var capture = _capture; if (capture != null) { await capture.DisposeAsync().ConfigureAwait(false); _capture = null; }
            var transport = _transport; if (transport != null) { await transport.DisposeAsync().ConfigureAwait(false); _transport = null; }
        }
        finally { _lifecycle.Release(); }
    }
    /// <summary>
    /// A reconnect revokes control and stops frame publishing at once. RecoverAsync republishes
    /// after the transport reports Reconnected.
    /// </summary>
    private void HandleReconnecting() { lock (_disposeSync) { Interlocked.Increment(ref _permissionGeneration); _agent?.SetControlRevoked(); } _capture?.StopPublishing(); Reconnecting?.Invoke(); }
}
