using System.Text.Json;
using LiveKit.Rtc;

namespace CalleLio.Client.LiveKit;

/// <summary>How a <see cref="LiveKitRoomTransport"/> rejoins after an unexpected disconnect:
/// it rejoins the same room under a fresh token from <see cref="TokenProvider"/>, up to
/// <see cref="MaxAttempts"/> times on the <see cref="Delays"/> schedule
/// (<see cref="ReconnectPolicy"/>).</summary>
public sealed record LiveKitReconnectOptions(
    Func<CancellationToken, Task<string>> TokenProvider,
    int MaxAttempts = 5,
    IReadOnlyList<TimeSpan>? Delays = null);

/// <summary>A signaling-only transport over a LiveKit room — no screen capture or input
/// injection.
///
/// Room-level events (<see cref="DataReceived"/>, <see cref="ParticipantConnected"/>,
/// <see cref="Disconnected"/>) are re-wired whenever the room is replaced by an internal
/// rejoin.</summary>
public sealed class LiveKitRoomTransport : ICalleLioTransport, IAsyncDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly LiveKitReconnectOptions? _reconnect;
    private Room _room = new();
    private string? _url;
    private volatile bool _connected;
    private volatile bool _disposed;
    private readonly object _lifecycle = new();
    private int _reconnectFlight;
    private Task? _connectTask;
    private Task _reconnectTask = Task.CompletedTask;
    private Task? _disposeTask;

    public event Action<byte[], string>? DataReceived;
    public event Action? ParticipantConnected;
    public event Action? Disconnected;

    /// <summary>Fired for each remote participant whose identity starts with <c>agent:</c> —
    /// those already in the room when <see cref="ConnectAsync"/> completes, each one that
    /// joins afterwards, and all of them again after an internal rejoin. The second argument
    /// is the participant's display name, taken from its name or its metadata, or
    /// <c>null</c>.</summary>
    public event Action<string, string?>? AgentJoined;

    /// <summary>Fires when an unexpected disconnect starts an internal rejoin under
    /// <see cref="LiveKitReconnectOptions"/>. Not fired when no rejoin is configured
    /// (straight to <see cref="Disconnected"/>).</summary>
    public event Action? Reconnecting;

    /// <summary>Fires at most once per rejoin sequence, after the replacement room is in
    /// place and participant state has re-advertised. Never paired with
    /// <see cref="Disconnected"/> for the same sequence.</summary>
    public event Action? Reconnected;

    public Room Room => _room;

    /// <param name="reconnect">Opt in to automatic rejoin after an unexpected disconnect
    /// (<see cref="LiveKitReconnectOptions"/>). <c>null</c>, the default, means
    /// <see cref="Disconnected"/> fires and nothing retries.</param>
    public LiveKitRoomTransport(LiveKitReconnectOptions? reconnect = null)
    {
        _reconnect = reconnect;
        Subscribe(_room);
    }

    public Task ConnectAsync(string livekitUrl, string deviceToken, CancellationToken cancellationToken = default)
    {
        Task task;
        lock (_lifecycle)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            task = _connectTask;
            if (task is null)
            {
                // Only the first call starts a connect; later calls get the same task whatever URL
                // or token they pass.
                task = _connectTask = ConnectCoreAsync(livekitUrl, deviceToken, cancellationToken);
            }
        }

        return task;
    }

    private async Task ConnectCoreAsync(string livekitUrl, string deviceToken, CancellationToken cancellationToken)
    {
        // Linking to _lifetime lets DisposeAsync cancel a connect that is still in progress.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        _url = livekitUrl;
        await _room.ConnectAsync(livekitUrl, deviceToken, new RoomOptions { AutoSubscribe = true }, cancellation.Token)
            .ConfigureAwait(false);
        // A connect that raced disposal must not be reported as completed; cancellation wins.
        cancellation.Token.ThrowIfCancellationRequested();
        _connected = true;
        foreach (var participant in _room.RemoteParticipants.Values)
        {
            NotifyAgentJoined(participant);
        }

        // ParticipantConnected fires only when someone is already in the room, so handlers see
        // peers that joined before this client.
        if (!_disposed && _room.RemoteParticipants.Count > 0)
        {
            ParticipantConnected?.Invoke();
        }
    }

    public Task PublishDataAsync(byte[] data, bool reliable, string topic, CancellationToken cancellationToken = default)
    {
        // Publishing before connect or during a rejoin quietly does nothing instead of throwing.
        if (!_connected || _room.LocalParticipant is not { } local)
        {
            return Task.CompletedTask;
        }

        return local.PublishDataAsync(data, new DataPublishOptions { Reliable = reliable, Topic = topic });
    }

    private void Subscribe(Room room)
    {
        room.DataReceived += OnDataReceived;
        room.ParticipantConnected += OnParticipantConnected;
        room.Disconnected += OnDisconnected;
    }

    private void Unsubscribe(Room room)
    {
        room.DataReceived -= OnDataReceived;
        room.ParticipantConnected -= OnParticipantConnected;
        room.Disconnected -= OnDisconnected;
    }

    private void OnDataReceived(object? sender, DataReceivedEventArgs args)
    {
        // A missing sender is reported as an empty identity, never as null.
        DataReceived?.Invoke(args.Data, args.Participant?.Identity ?? "");
    }

    private void OnParticipantConnected(object? sender, Participant participant)
    {
        ParticipantConnected?.Invoke();
        NotifyAgentJoined(participant);
    }

    private void NotifyAgentJoined(Participant participant)
    {
        if (_disposed)
        {
            return;
        }

        var identity = participant.Identity ?? "";
        // Ordinal comparison so that culture rules cannot change which identities count as agents.
        if (!identity.StartsWith("agent:", StringComparison.Ordinal))
        {
            return;
        }

        var displayName = participant.Name;
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = DisplayNameFromMetadata(participant.Metadata);
        }

        AgentJoined?.Invoke(identity, string.IsNullOrWhiteSpace(displayName) ? null : displayName);
    }

    /// <summary>Best-effort readback of the presence metadata the agent embeds at token
    /// time (a <c>displayName</c> JSON field); absent or malformed metadata just means no
    /// display name.</summary>
    private static string? DisplayNameFromMetadata(string? metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(metadata);
            // A non-string displayName makes GetString throw InvalidOperationException: malformed too.
            return document.RootElement.TryGetProperty("displayName", out var element) ? element.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private void OnDisconnected(object? sender, global::LiveKit.Proto.DisconnectReason reason)
    {
        if (_disposed)
        {
            return;
        }

        // Disconnects from a room that has already been replaced are ignored, so a stale room
        // cannot start a second rejoin.
        if (sender is Room room && room != _room)
        {
            return;
        }

        _connected = false;
        if (_reconnect is null)
        {
            Disconnected?.Invoke();
            return;
        }

        // Only one rejoin sequence runs at a time; later disconnect signals during a sequence are
        // dropped until the flag is reset.
        if (Interlocked.CompareExchange(ref _reconnectFlight, 1, 0) != 0)
        {
            return;
        }

        Reconnecting?.Invoke();
        lock (_lifecycle)
        {
            if (_disposed)
            {
                return;
            }

            // The rejoin task is stored under the lock so DisposeCoreAsync always sees and awaits
            // any sequence started before disposal.
            _reconnectTask = Task.Run(() => ReconnectLoopAsync(_reconnect));
        }
    }

    private async Task ReconnectLoopAsync(LiveKitReconnectOptions options)
    {
        var policy = new ReconnectPolicy(options.MaxAttempts, options.Delays);
        var abandoned = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            bool rejoined;
            try
            {
                rejoined = await policy.RunAsync(async (attempt, cancellationToken) =>
                {
                    var result = await TryRejoinAsync(attempt, cancellationToken).ConfigureAwait(false);
                    if (result is null)
                    {
                        // A null result means there is nothing to retry with, so the policy's
                        // token is cancelled to stop it, and the cancel path below reports
                        // Disconnected.
                        abandoned.Cancel();
                        return false;
                    }

                    return result.Value;
                }, abandoned.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The flag is cleared before any event fires, so a handler that sees a new drop
                // can start a fresh sequence.
                Interlocked.Exchange(ref _reconnectFlight, 0);
                if (_disposed || _lifetime.IsCancellationRequested)
                {
                    return;
                }

                Disconnected?.Invoke();
                return;
            }

            Interlocked.Exchange(ref _reconnectFlight, 0);
            if (_disposed)
            {
                return;
            }

            if (rejoined)
            {
                foreach (var participant in _room.RemoteParticipants.Values)
                {
                    NotifyAgentJoined(participant);
                }

                // Disposal can happen while agents are re-announced; once it has, Reconnected is
                // not fired.
                if (_disposed || _lifetime.IsCancellationRequested)
                {
                    return;
                }
                Reconnected?.Invoke();
                ParticipantConnected?.Invoke();
            }
            else
            {
                Disconnected?.Invoke();
            }
        }
        finally
        {
            abandoned.Dispose();
        }
    }

    /// <returns><c>true</c> rejoined, or the transport was disposed mid-rejoin and the
    /// candidate room was dropped; <c>false</c> an attempt failed and the policy should try
    /// again; <c>null</c> stop here — no URL or token yet (nothing to retry with).</returns>
    private async Task<bool?> TryRejoinAsync(int attempt, CancellationToken cancellationToken)
    {
        if (_url is null || _reconnect is null)
        {
            return null;
        }

        var token = await _reconnect.TokenProvider(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        var candidate = new Room();
        try
        {
            await candidate.ConnectAsync(_url, token, new RoomOptions { AutoSubscribe = true }, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The failed candidate is released before the next attempt creates a fresh Room.
            candidate.Dispose();
            throw;
        }

        Room? previous;
        lock (_lifecycle)
        {
            // The room swap happens under the lock so disposal sees either the old room or the new
            // one, never both.
            previous = _disposed ? null : _room;
            if (previous is not null)
            {
                // The candidate is wired before it becomes current and the previous room is
                // unwired afterwards, so room events are not lost during the switch.
                Subscribe(candidate);
                _room = candidate;
                Unsubscribe(previous);
                _connected = true;
            }
        }

        // When disposal has already begun, the new room is disconnected and dropped here, because
        // DisposeCoreAsync only closes _room.
        if (previous is null)
        {
            try
            {
                await candidate.DisconnectAsync().ConfigureAwait(false);
            }
            catch
            {
            }

            candidate.Dispose();
            return true;
        }

        try
        {
            previous.Dispose();
        }
        catch
        {
        }

        return true;
    }

    public ValueTask DisposeAsync()
    {
        lock (_lifecycle)
        {
            if (_disposeTask is not null)
            {
                return new ValueTask(_disposeTask);
            }

            // _disposed and the cancellation are set under the lock, so a rejoin that has not
            // started yet bails out and one that is running sees the cancellation.
            _disposed = true;
            _lifetime.Cancel();
            return new ValueTask(_disposeTask = DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        var connect = _connectTask;
        if (connect is not null)
        {
            try
            {
                await connect.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // Any rejoin is awaited first so that _room is final before it is unwired and disposed.
        await _reconnectTask.ConfigureAwait(false);
        Unsubscribe(_room);
        // Disconnect is only attempted when a session is live; a failed or dropped connection goes
        // straight to Dispose.
        if (_connected)
        {
            _connected = false;
            try
            {
                await _room.DisconnectAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        _room.Dispose();
        _lifetime.Dispose();
    }
}
