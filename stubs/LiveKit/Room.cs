// Stand-in for the LiveKit .NET client (namespaces LiveKit.Rtc and LiveKit.Proto), which no package
// registry here serves (README, "Stand-ins"). Only the members this project calls. It talks to the
// stand-in room server of stubs/Server over a WebSocket: JSON text messages for joins, leaves and
// data, binary messages for video frames (SocketMessages).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using LiveKit.Proto;

namespace LiveKit.Proto
{
    public enum DisconnectReason { UnknownReason, ClientInitiated }

    public enum TrackSource { SourceUnknown, SourceCamera, SourceScreenshare }

    public enum VideoBufferType { Rgba, Bgra }
}

namespace LiveKit.Rtc
{
    public sealed class RoomOptions { public bool AutoSubscribe { get; set; } }

    public sealed class DataPublishOptions
    {
        public bool Reliable { get; set; }
        public string? Topic { get; set; }
    }

    public sealed class VideoEncodingOptions
    {
        public ulong MaxBitrate { get; set; }
        public uint MaxFramerate { get; set; }
    }

    public sealed class TrackPublishOptions
    {
        public TrackSource Source { get; set; }
        public bool Simulcast { get; set; }
        public VideoEncodingOptions? VideoEncoding { get; set; }
    }

    public class Participant(string identity, string? name, string? metadata)
    {
        public string Identity { get; } = identity;
        public string? Name { get; } = name;
        public string? Metadata { get; } = metadata;
    }

    public sealed class RemoteParticipant(string identity, string? name, string? metadata) : Participant(identity, name, metadata);

    public sealed class DataReceivedEventArgs(byte[] data, RemoteParticipant? participant) : EventArgs
    {
        public byte[] Data { get; } = data;
        public RemoteParticipant? Participant { get; } = participant;
    }

    public sealed class LocalTrackPublication(string sid) { public string Sid { get; } = sid; }

    public sealed class LocalVideoTrack(VideoSource source)
    {
        internal VideoSource Source { get; } = source;
    }

    /// <summary>The pixels go to the server as BGRA, the only layout this project sends.</summary>
    public sealed class VideoFrame
    {
        public VideoFrame(int width, int height, VideoBufferType type, byte[] data, IDictionary<string, object> extra) =>
            (Width, Height, Data) = (width, height, data);

        public int Width { get; }
        public int Height { get; }
        public byte[] Data { get; }
    }

    /// <summary>Frames captured into a published source go to the room server; a frame is dropped
    /// while the previous one is still being sent.</summary>
    public sealed class VideoSource : IDisposable
    {
        private volatile Room? _room;
        private string _sid = "";
        private int _sending;

        /// <summary>Each frame carries its own size, so the source's size is not kept.</summary>
        public VideoSource(int width, int height) { }

        public LocalVideoTrack CreateTrack(string name) => new(this);

        internal void Attach(Room? room, string sid) => (_sid, _room) = (sid, room);

        public void CaptureFrame(VideoFrame frame, long timestampUs)
        {
            if (_room is not { } room || Interlocked.Exchange(ref _sending, 1) == 1) return;
            var message = SocketMessages.Frame(_sid, frame.Width, frame.Height, frame.Data);
            _ = room.SendAsync(message, WebSocketMessageType.Binary).ContinueWith(_ => Interlocked.Exchange(ref _sending, 0));
        }

        public void Dispose() => _room = null;
    }

    public sealed class LocalParticipant(Room room, string identity) : Participant(identity, null, null)
    {
        private readonly ConcurrentDictionary<string, VideoSource> _published = new();

        public Task PublishDataAsync(byte[] data, DataPublishOptions options) =>
            room.SendJsonAsync(new { type = "data", topic = options.Topic ?? "", reliable = options.Reliable, data = Convert.ToBase64String(data) });

        public async Task<LocalTrackPublication> PublishTrackAsync(LocalVideoTrack track, TrackPublishOptions options, CancellationToken cancellationToken = default)
        {
            var sid = "TR_" + Guid.NewGuid().ToString("N")[..12];
            await room.SendJsonAsync(new { type = "publish", sid, source = options.Source.ToString() }, cancellationToken).ConfigureAwait(false);
            _published[sid] = track.Source;
            track.Source.Attach(room, sid);
            return new LocalTrackPublication(sid);
        }

        public async Task UnpublishTrackAsync(string sid, CancellationToken cancellationToken = default)
        {
            if (_published.TryRemove(sid, out var source)) source.Attach(null, sid);
            await room.SendJsonAsync(new { type = "unpublish", sid }, cancellationToken).ConfigureAwait(false);
        }
    }

    public sealed class Room : IDisposable
    {
        private readonly ConcurrentDictionary<string, RemoteParticipant> _remote = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly CancellationTokenSource _closing = new();
        private ClientWebSocket? _socket;
        private volatile bool _leaving;

        public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => _remote;
        public LocalParticipant? LocalParticipant { get; private set; }

        public event EventHandler<DataReceivedEventArgs>? DataReceived;
        public event EventHandler<RemoteParticipant>? ParticipantConnected;
        /// <summary>Raised when the server ends the connection, not when this side leaves.</summary>
        public event EventHandler<DisconnectReason>? Disconnected;

        /// <summary>Returns once joined, with the participants already in the room.</summary>
        public async Task ConnectAsync(string url, string token, RoomOptions options, CancellationToken cancellationToken = default)
        {
            var socket = _socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(url + "?access_token=" + Uri.EscapeDataString(token)), cancellationToken).ConfigureAwait(false);
            var joined = await SocketMessages.ReceiveAsync(socket, cancellationToken).ConfigureAwait(false)
                ?? throw new WebSocketException("The room closed before the join was answered.");
            var json = JsonDocument.Parse(joined.Data).RootElement;
            foreach (var participant in json.GetProperty("participants").EnumerateArray()) Add(participant);
            LocalParticipant = new LocalParticipant(this, json.GetProperty("identity").GetString()!);
            _ = Task.Run(() => ReceiveLoopAsync(socket));
        }

        private RemoteParticipant Add(JsonElement info)
        {
            string? Text(string name) => info.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            return _remote[Text("identity")!] = new RemoteParticipant(Text("identity")!, Text("name"), Text("metadata"));
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket)
        {
            try
            {
                while (await SocketMessages.ReceiveAsync(socket, _closing.Token).ConfigureAwait(false) is { } message)
                {
                    var json = JsonDocument.Parse(message.Data).RootElement;
                    switch (json.GetProperty("type").GetString())
                    {
                        case "participant_joined":
                            ParticipantConnected?.Invoke(this, Add(json.GetProperty("participant")));
                            break;
                        case "participant_left":
                            _remote.TryRemove(json.GetProperty("identity").GetString()!, out _);
                            break;
                        case "data":
                            var from = json.GetProperty("from").GetString()!;
                            DataReceived?.Invoke(this, new DataReceivedEventArgs(json.GetProperty("data").GetBytesFromBase64(),
                                _remote.GetValueOrDefault(from) ?? new RemoteParticipant(from, null, null)));
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
            if (!_leaving) Disconnected?.Invoke(this, DisconnectReason.UnknownReason);
        }

        internal Task SendJsonAsync(object message, CancellationToken cancellationToken = default) =>
            SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, cancellationToken);

        internal async Task SendAsync(byte[] message, WebSocketMessageType type, CancellationToken cancellationToken = default)
        {
            var socket = _socket ?? throw new InvalidOperationException("The room is not connected.");
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { await socket.SendAsync(message, type, true, cancellationToken).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }

        public async Task DisconnectAsync()
        {
            _leaving = true;
            if (_socket is not { State: WebSocketState.Open } socket) return;
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }

        public void Dispose()
        {
            _leaving = true;
            _closing.Cancel();
            _socket?.Dispose();
        }
    }
}
