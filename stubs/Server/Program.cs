// Stand-in for the outside services (README, "Stand-ins"): the session API that CalleLioClient
// calls, the LiveKit room server that the stand-in client in stubs/LiveKit joins, and the agent's
// console. One loopback program with its state in memory. Start:
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 --key pk_test_local
// (--key may repeat; no key is built in).
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveKit.Rtc;

StubServer.Build(args).Run();

public static class StubServer
{
    private sealed class Session(string id, string room, string identity)
    {
        public readonly string Id = id, Room = room, Identity = identity;
        public string DeviceSessionToken = Token("dst");
        public bool Ended;
        public string? Reason;
        public readonly List<object> Consents = new(), Events = new();
    }

    private sealed class Track(string sid, string source)
    {
        public readonly string Sid = sid, Source = source;
        public int Width, Height;
        public long Frames;
    }

    /// <summary>A participant: a device on a WebSocket, or a server-side agent (no socket) that
    /// keeps what it receives.</summary>
    private sealed class Member(string identity, string? name, string? metadata, WebSocket? socket)
    {
        public readonly string Identity = identity;
        public readonly string? Name = name, Metadata = metadata;
        public readonly WebSocket? Socket = socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly List<object> Received = new();
        public readonly Dictionary<string, Track> Tracks = new();
        public object Info => new { identity = Identity, name = Name, metadata = Metadata };
    }

    private sealed class Room
    {
        public readonly Dictionary<string, Member> Members = new();
        public (int Width, int Height, byte[] Pixels)? LastFrame;
    }

    private static string Token(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    public static WebApplication Build(string[] args)
    {
        var keys = args.Select((arg, index) => arg == "--key" && index + 1 < args.Length ? args[index + 1] : null).OfType<string>().ToHashSet();
        var sync = new object();
        var sessions = new Dictionary<string, Session>();
        var joinTokens = new Dictionary<string, (string Room, string Identity)>();
        var rooms = new Dictionary<string, Room>();
        var app = WebApplication.Create(args);
        app.UseWebSockets();

        Room RoomNamed(string name) => rooms.TryGetValue(name, out var room) ? room : rooms[name] = new Room();
        string JoinToken(Session session) { var token = Token("dt"); joinTokens[token] = (session.Room, session.Identity); return token; }
        string LivekitUrl(HttpContext http) => $"ws://{http.Request.Host}/rtc";

        // Checks the bearer device session token of a session that has not ended.
        IResult? Refuse(HttpContext http, string id, out Session session)
        {
            if (!sessions.TryGetValue(id, out session!)) return Error(404, "session_not_found", "No such session.");
            if (http.Request.Headers.Authorization.ToString() != "Bearer " + session.DeviceSessionToken)
                return Error(401, "invalid_device_session_token", "The device session token is not valid.");
            return session.Ended ? Error(409, "session_ended", "The session has ended.") : null;
        }

        app.MapPost("/api/v1/sdk/sessions", (HttpContext http) =>
        {
            if (!keys.Contains(http.Request.Headers["x-callelio-key"].ToString()))
                return Error(401, "invalid_publishable_key", "The publishable key is not valid.");
            lock (sync)
            {
                var id = Token("ses");
                var session = sessions[id] = new Session(id, "room_" + id, "device:" + id);
                return Results.Json(new
                {
                    sessionId = id, roomName = session.Room, livekitUrl = LivekitUrl(http), deviceToken = JoinToken(session),
                    deviceSessionToken = session.DeviceSessionToken, protocolVersion = 1
                });
            }
        });

        app.MapPost("/api/v1/sessions/{id}/device-token", (HttpContext http, string id) =>
        {
            lock (sync)
            {
                if (Refuse(http, id, out var session) is { } refused) return refused;
                session.DeviceSessionToken = Token("dst");
                return Results.Json(new
                {
                    roomName = session.Room, livekitUrl = LivekitUrl(http), deviceToken = JoinToken(session),
                    identity = session.Identity, deviceSessionToken = session.DeviceSessionToken
                });
            }
        });

        app.MapPost("/api/v1/sessions/{id}/control-consent", (HttpContext http, string id, JsonElement body) =>
        {
            lock (sync)
            {
                if (Refuse(http, id, out var session) is { } refused) return refused;
                var decision = body.TryGetProperty("decision", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
                if (decision is not ("granted" or "rejected" or "revoked"))
                    return Error(400, "invalid_decision", "decision must be granted, rejected or revoked.");
                session.Consents.Add(body.Clone());
                return Results.Json(new { });
            }
        });

        app.MapPost("/api/v1/sessions/{id}/end", (HttpContext http, string id, JsonElement body) =>
        {
            lock (sync)
            {
                if (Refuse(http, id, out var session) is { } refused) return refused;
                session.Ended = true;
                session.Reason = body.TryGetProperty("reason", out var reason) ? reason.GetString() : null;
                return Results.Json(new { });
            }
        });

        app.MapPost("/api/v1/sessions/{id}/events", (HttpContext http, string id, JsonElement body) =>
        {
            lock (sync)
            {
                if (Refuse(http, id, out var session) is { } refused) return refused;
                session.Events.Add(body.Clone());
                return Results.Json(new { });
            }
        });

        app.MapGet("/stub/sessions/{id}", (string id) =>
        {
            lock (sync)
                return sessions.TryGetValue(id, out var s)
                    ? Results.Json(new { sessionId = s.Id, roomName = s.Room, consents = s.Consents, events = s.Events, ended = s.Ended, reason = s.Reason })
                    : Error(404, "session_not_found", "No such session.");
        });

        async Task SendAsync(Member member, object message)
        {
            try
            {
                await member.SendLock.WaitAsync();
                try { await member.Socket!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { member.SendLock.Release(); }
            }
            catch { }
        }

        // Tells every other member of the room; a server-side agent keeps data as text.
        void Broadcast(Room room, Member from, object message, (string Topic, bool Reliable, byte[] Data)? data = null)
        {
            foreach (var member in room.Members.Values.Where(m => m != from))
            {
                if (member.Socket != null) _ = SendAsync(member, message);
                else if (data is { } d) member.Received.Add(new { from = from.Identity, topic = d.Topic, reliable = d.Reliable, data = Encoding.UTF8.GetString(d.Data) });
            }
        }

        void Deliver(Room room, Member from, string topic, bool reliable, byte[] data) => Broadcast(room, from,
            new { type = "data", from = from.Identity, topic, reliable, data = Convert.ToBase64String(data) }, (topic, reliable, data));

        void Join(Room room, Member member)
        {
            if (room.Members.Remove(member.Identity, out var old)) old.Socket?.Abort();
            room.Members[member.Identity] = member;
            Broadcast(room, member, new { type = "participant_joined", participant = member.Info });
        }

        void Leave(Room room, Member member)
        {
            if (!room.Members.TryGetValue(member.Identity, out var current) || current != member) return;
            room.Members.Remove(member.Identity);
            member.Socket?.Abort();
            Broadcast(room, member, new { type = "participant_left", identity = member.Identity });
        }

        app.Map("/rtc", async (HttpContext http) =>
        {
            (string Room, string Identity) grant;
            lock (sync)
                if (!http.WebSockets.IsWebSocketRequest || !joinTokens.TryGetValue(http.Request.Query["access_token"].ToString(), out grant))
                    return Error(401, "invalid_token", "The access token is not valid.");
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            var member = new Member(grant.Identity, null, null, socket);
            Room room;
            object[] others;
            // The join answer goes out before anything else that the room sends this member.
            await member.SendLock.WaitAsync();
            lock (sync)
            {
                room = RoomNamed(grant.Room);
                Join(room, member);
                others = room.Members.Values.Where(m => m != member).Select(m => m.Info).ToArray();
            }
            try
            {
                try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "joined", identity = member.Identity, participants = others }), WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { member.SendLock.Release(); }
                while (await SocketMessages.ReceiveAsync(socket, http.RequestAborted) is { } message)
                {
                    lock (sync)
                    {
                        if (message.Type == WebSocketMessageType.Binary)
                        {
                            var frame = SocketMessages.ReadFrame(message.Data);
                            if (!member.Tracks.TryGetValue(frame.Sid, out var track)) continue;
                            (track.Width, track.Height) = (frame.Width, frame.Height);
                            track.Frames++;
                            room.LastFrame = (frame.Width, frame.Height, frame.Pixels);
                            continue;
                        }
                        var json = JsonDocument.Parse(message.Data).RootElement;
                        var sid = json.TryGetProperty("sid", out var s) ? s.GetString()! : "";
                        switch (json.GetProperty("type").GetString())
                        {
                            case "data":
                                Deliver(room, member, json.GetProperty("topic").GetString() ?? "", json.GetProperty("reliable").GetBoolean(), json.GetProperty("data").GetBytesFromBase64());
                                break;
                            case "publish":
                                member.Tracks[sid] = new Track(sid, json.GetProperty("source").GetString() ?? "");
                                break;
                            case "unpublish":
                                member.Tracks.Remove(sid);
                                break;
                        }
                    }
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally { lock (sync) Leave(room, member); }
            return Results.Empty;
        });

        app.MapPost("/stub/rooms/{room}/agents", (string room, JsonElement body) =>
        {
            string? Text(string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;
            lock (sync) Join(RoomNamed(room), new Member(Text("identity") ?? "agent:anonymous", Text("name"), Text("metadata"), null));
            return Results.Json(new { });
        });

        app.MapPost("/stub/rooms/{room}/agents/{identity}/data", async (HttpContext http, string room, string identity, string? topic, bool? reliable) =>
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            lock (sync)
            {
                var state = RoomNamed(room);
                if (!state.Members.TryGetValue(identity, out var agent) || agent.Socket != null) return Error(404, "agent_not_found", "No such agent in the room.");
                Deliver(state, agent, topic ?? "", reliable ?? true, body.ToArray());
                return Results.Json(new { });
            }
        });

        app.MapGet("/stub/rooms/{room}/agents/{identity}/data", (string room, string identity) =>
        {
            lock (sync)
                return RoomNamed(room).Members.TryGetValue(identity, out var agent)
                    ? Results.Json(agent.Received.ToArray())
                    : Error(404, "agent_not_found", "No such agent in the room.");
        });

        app.MapDelete("/stub/rooms/{room}/participants/{identity}", (string room, string identity) =>
        {
            lock (sync)
            {
                var state = RoomNamed(room);
                if (!state.Members.TryGetValue(identity, out var member)) return Error(404, "participant_not_found", "No such participant.");
                Leave(state, member);
                return Results.Json(new { });
            }
        });

        app.MapGet("/stub/rooms/{room}", (string room) =>
        {
            lock (sync)
                return Results.Json(new
                {
                    name = room,
                    participants = RoomNamed(room).Members.Values.Select(m => new
                    {
                        m.Identity, m.Name, tracks = m.Tracks.Values.Select(t => new { t.Sid, t.Source, t.Width, t.Height, frames = t.Frames }).ToArray()
                    }).ToArray()
                });
        });

        app.MapGet("/stub/rooms/{room}/frame.bmp", (string room) =>
        {
            lock (sync)
                return RoomNamed(room).LastFrame is { } frame
                    ? Results.Bytes(Bitmap(frame.Width, frame.Height, frame.Pixels), "image/bmp")
                    : Error(404, "no_frame", "No frame has been received in this room.");
        });
        return app;
    }

    /// <summary>A 32-bit BMP of BGRA pixels; BMP rows run bottom up.</summary>
    private static byte[] Bitmap(int width, int height, byte[] pixels)
    {
        var stride = width * 4;
        var bmp = new byte[54 + stride * height];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), height);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 32);
        for (var y = 0; y < height; y++) pixels.AsSpan(y * stride, stride).CopyTo(bmp.AsSpan(54 + (height - 1 - y) * stride));
        return bmp;
    }
}
