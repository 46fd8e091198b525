/*
 * Tests the LiveKit room transport and the screen and window capture publishers against rooms
 * served by StubServerFixture, with real X windows as capture sources. TestWindow starts an xlogo
 * process at a given geometry and polls xwininfo for its window id. Stub wraps the server's stub/
 * endpoints for creating sessions, joining agents, sending and reading agent data, listing tracks
 * and fetching the latest frame as a bitmap. The tests cover agent discovery and data in both
 * directions, and rejoining with a refreshed token versus reporting the drop. They also check that
 * published frames have the expected size, masked regions and quality profile.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CalleLio.Client;
using CalleLio.Client.LiveKit;
using CalleLio.Client.Protocol;
using Xunit;

namespace CalleLio.Tests;

/// <summary>An xlogo window (white, with a black logo in the middle) on the X display the tests run under.</summary>
public sealed class TestWindow : IDisposable
{
    /// <summary>
    /// The window's process is owned here; Dispose kills it and waits for it to exit.
    /// </summary>
    private readonly Process _process;
    public IntPtr Handle { get; }
    public Rectangle Bounds { get; }

    public TestWindow(Rectangle bounds)
    {
        Bounds = bounds;
        // A random 8-hex-character title lets xwininfo -name find this window and no other.
        var title = "test-" + Guid.NewGuid().ToString("N")[..8];
        _process = Process.Start("xlogo", $"-geometry {bounds.Width}x{bounds.Height}+{bounds.X}+{bounds.Y} -title {title}");
        // The loop runs until Handle is set. Each try sleeps 100 ms, runs xwininfo and takes the
        // token after "Window id: ". Once more than 50 tries fail it throws, so the wait is
        // bounded at roughly five seconds.
        for (var tries = 0; Handle == IntPtr.Zero; tries++)
        {
            Thread.Sleep(100);
            using var info = Process.Start(new ProcessStartInfo("xwininfo", $"-name {title}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            var id = info.StandardOutput.ReadToEnd().Split("Window id: ").ElementAtOrDefault(1)?.Split(' ')[0];
            // An id such as "0x400001" parses because Convert.ToInt64 with base 16 accepts the 0x
            // prefix.
            if (id != null) Handle = (IntPtr)Convert.ToInt64(id, 16);
            else if (tries > 50) throw new TimeoutException("xlogo did not show");
        }
    }

    public void Dispose()
    {
        // WaitForExit after Kill means the window is gone when Dispose returns; the window-capture
        // test depends on that to see window_closed.
        _process.Kill();
        _process.WaitForExit();
    }
}

public static class Stub
{
    /// <summary>
    /// Always uses pk_test_local, the key the server accepts in these tests.
    /// </summary>
    public static Task<CreateSessionResponse> SessionAsync(this StubServerFixture server) =>
        new CalleLioClient(new CalleLioConfig(server.BaseUrl, "pk_test_local")).CreateSessionAsync();

    /// <summary>
    /// A null name or metadata is sent as JSON null in the posted body.
    /// </summary>
    public static Task AgentJoinsAsync(this StubServerFixture server, string room, string identity, string? name = null, string? metadata = null) =>
        server.Http.PostAsJsonAsync($"stub/rooms/{room}/agents", new { identity, name, metadata });

    /// <summary>
    /// The topic goes into the query string unescaped, and every message is sent as reliable.
    /// </summary>
    public static Task AgentSendsAsync(this StubServerFixture server, string room, string identity, byte[] data, string topic) =>
        server.Http.PostAsync($"stub/rooms/{room}/agents/{identity}/data?topic={topic}&reliable=true", new ByteArrayContent(data));

    /// <summary>
    /// Each returned element has from, topic and data fields, read as strings by the tests.
    /// </summary>
    public static async Task<JsonElement[]> AgentReceivedAsync(this StubServerFixture server, string room, string identity) =>
        (await server.Http.GetFromJsonAsync<JsonElement[]>($"stub/rooms/{room}/agents/{identity}/data"))!;

    /// <summary>
    /// Flattens the tracks of every participant in the room into one array, in participant order.
    /// </summary>
    public static async Task<JsonElement[]> TracksAsync(this StubServerFixture server, string room) =>
        (await server.Http.GetFromJsonAsync<JsonElement>($"stub/rooms/{room}")).GetProperty("participants").EnumerateArray()
            .SelectMany(p => p.GetProperty("tracks").EnumerateArray()).ToArray();

    /// <summary>Waits for a few more frames, then reads the last one back.</summary>
    public static async Task<Bitmap> NextFrameAsync(this StubServerFixture server, string room)
    {
        // Sums the frame counters of all tracks. .Result blocks because Until only takes a
        // synchronous condition.
        long Frames() => server.TracksAsync(room).Result.Sum(t => t.GetProperty("frames").GetInt64());
        var seen = Frames();
        // Requiring two frames beyond the count at entry makes the fetched bitmap newer than any
        // frame already in flight when the call began.
        await DeviceAgentTests.Until(() => Frames() >= seen + 2);
        return new Bitmap(new MemoryStream(await server.Http.GetByteArrayAsync($"stub/rooms/{room}/frame.bmp")));
    }

    /// <summary>
    /// The sum of three non-negative channels is zero only when each is zero, so only pure black
    /// counts.
    /// </summary>
    public static bool IsBlack(this Color color) => color.R + color.G + color.B == 0;
}

public class LiveKitTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task TransportJoinsExchangesDataAndSeesAgents()
    {
        var session = await server.SessionAsync();
        await server.AgentJoinsAsync(session.RoomName, "agent:ann", "Ann");
        await using var transport = new LiveKitRoomTransport();
        var agents = new List<(string, string?)>();
        var received = new List<(string, string)>();
        transport.AgentJoined += (id, name) => { lock (agents) agents.Add((id, name)); };
        transport.DataReceived += (data, from) => { lock (received) received.Add((Encoding.UTF8.GetString(data), from)); };
        // Ann is already in the room, so she is reported during ConnectAsync and the list is
        // filled by the time it returns.
        await transport.ConnectAsync(session.LivekitUrl, session.DeviceToken);
        Assert.Equal([("agent:ann", "Ann")], agents);

        await server.AgentJoinsAsync(session.RoomName, "agent:bob", metadata: "{\"displayName\":\"Bob\"}");
        await server.AgentJoinsAsync(session.RoomName, "agent:cy", metadata: "{\"displayName\":5}");
        await server.AgentJoinsAsync(session.RoomName, "observer");
        // The four remote participants are ann, bob, cy and observer.
        await DeviceAgentTests.Until(() => transport.Room.RemoteParticipants.Count == 4);
        // Bob's name comes from the displayName in his metadata. Cy's displayName is a number, so
        // his name is null. The observer counts in RemoteParticipants but raises no AgentJoined.
        lock (agents) Assert.Equal([("agent:ann", "Ann"), ("agent:bob", "Bob"), ("agent:cy", null)], agents);

        await transport.PublishDataAsync(Encoding.UTF8.GetBytes("hello"), true, "chat");
        await DeviceAgentTests.Until(() => server.AgentReceivedAsync(session.RoomName, "agent:bob").Result.Length == 1);
        var got = (await server.AgentReceivedAsync(session.RoomName, "agent:bob"))[0];
        // The device publishes as "device:" followed by the session id.
        Assert.Equal(("device:" + session.SessionId, "chat", "hello"), (got.GetProperty("from").GetString(), got.GetProperty("topic").GetString(), got.GetProperty("data").GetString()));
        await server.AgentSendsAsync(session.RoomName, "agent:ann", Encoding.UTF8.GetBytes("hi"), "chat");
        await DeviceAgentTests.Until(() => received.Count == 1);
        Assert.Equal(("hi", "agent:ann"), received[0]);
    }

    [Fact]
    public async Task TransportRejoinsUnderAFreshTokenOrReportsTheDrop()
    {
        var client = new CalleLioClient(new CalleLioConfig(server.BaseUrl, "pk_test_local"));
        var session = await client.CreateSessionAsync();
        var events = new List<string>();
        await using var rejoining = new LiveKitRoomTransport(new LiveKitReconnectOptions(
            async token => (await client.RefreshDeviceTokenAsync(session.SessionId, session.DeviceSessionToken, token)).DeviceToken, 2, [TimeSpan.FromMilliseconds(10)]));
        rejoining.Reconnecting += () => events.Add("reconnecting");
        rejoining.Reconnected += () => events.Add("reconnected");
        rejoining.Disconnected += () => events.Add("disconnected");
        await rejoining.ConnectAsync(session.LivekitUrl, session.DeviceToken);
        await server.AgentJoinsAsync(session.RoomName, "agent:ann");
        // Removing the device participant on the server forces a drop; the transport raises
        // reconnecting and then reconnected.
        await server.Http.DeleteAsync($"stub/rooms/{session.RoomName}/participants/device:{session.SessionId}");
        await DeviceAgentTests.Until(() => events.Count == 2);
        Assert.Equal(["reconnecting", "reconnected"], events);
        // A publish after the rejoin still reaches ann, so data flows over the new connection.
        await rejoining.PublishDataAsync([1], true, "t");
        await DeviceAgentTests.Until(() => server.AgentReceivedAsync(session.RoomName, "agent:ann").Result.Length == 1);

        // The device session token was rotated by the first rejoin, so a second one fails and is a drop.
        await server.Http.DeleteAsync($"stub/rooms/{session.RoomName}/participants/device:{session.SessionId}");
        await DeviceAgentTests.Until(() => events.Count == 4);
        // The failed refresh turns the second drop into Disconnected, after the Reconnecting it
        // raises first.
        Assert.Equal(["reconnecting", "reconnected", "reconnecting", "disconnected"], events);

        var other = await server.SessionAsync();
        // Without reconnect options, a drop is reported straight through Disconnected.
        await using var plain = new LiveKitRoomTransport();
        var dropped = false;
        plain.Disconnected += () => dropped = true;
        await plain.ConnectAsync(other.LivekitUrl, other.DeviceToken);
        await server.Http.DeleteAsync($"stub/rooms/{other.RoomName}/participants/device:{other.SessionId}");
        await DeviceAgentTests.Until(() => dropped);
    }

    [Fact]
    public async Task ScreenCapturePublishesTheMaskedDisplay()
    {
        using var window = new TestWindow(new Rectangle(20, 20, 300, 200));
        var session = await server.SessionAsync();
        await using var transport = new LiveKitRoomTransport();
        await transport.ConnectAsync(session.LivekitUrl, session.DeviceToken);
        await using var capture = new ScreenCapturePublisher();
        // The mask spans 170/640 of the width, so on a 640-wide frame the columns left of 170 are
        // painted black. Pixel 160 falls inside that band and pixel 310 outside it.
        capture.SetMasks([new NormalizedRect(0, 0, 170 / 640d, 1)]);
        // The test expects a 640 by 480 frame from StartAsync given 640 and 5.
        await capture.StartAsync(transport.Room, 640, 5);
        using var frame = await server.NextFrameAsync(session.RoomName);
        Assert.Equal((640, 480), (frame.Width, frame.Height));
        Assert.True(frame.GetPixel(160, 30).IsBlack());
        Assert.False(frame.GetPixel(310, 30).IsBlack());
    }

    [Fact]
    public async Task WindowCaptureFollowsProfilesMasksAndTheWindow()
    {
        // This window is not in a using block because the test closes it midway through.
        var window = new TestWindow(new Rectangle(20, 20, 300, 200));
        var session = await server.SessionAsync();
        await using var transport = new LiveKitRoomTransport();
        await transport.ConnectAsync(session.LivekitUrl, session.DeviceToken);
        await using var capture = new WindowCapturePublisher();
        var states = new List<QualityStatePayload>();
        var failed = "";
        capture.QualityChanged += state => { lock (states) states.Add(state); };
        capture.CaptureFailed += reason => failed = reason;
        capture.SetMasks([new NormalizedRect(0, 0, 0.5, 1)]);
        await capture.StartAsync(transport.Room, window.Handle, 150, 10);
        await DeviceAgentTests.Until(() => states.Count == 1);
        // The first report is the "auto" profile at 150 by 100, keeping the window's 3:2 shape at
        // width 150. It runs at 10 fps with a 2,000,000 max bitrate.
        Assert.Equal(("auto", 150, 100, 10d, 2_000_000), (states[0].Profile, states[0].Width, states[0].Height, states[0].Fps, states[0].MaxBitrate));

        capture.SetQuality("ultra");
        // After both calls only one more QualityChanged is expected, and it reports "saver"
        // applied at the full 300 by 200, 8 fps and 400,000 bitrate.
        capture.SetQuality("saver");
        await DeviceAgentTests.Until(() => states.Count == 2);
        Assert.Equal(("saver", 300, 200, 8d, 400_000, "applied"), (states[1].Profile, states[1].Width, states[1].Height, states[1].Fps, states[1].MaxBitrate, states[1].Status));
        using (var frame = await server.NextFrameAsync(session.RoomName))
        {
            Assert.Equal((300, 200), (frame.Width, frame.Height));
            // The mask covers the left half, which is columns below 150 at width 300, so pixel 145
            // is black and pixel 155 is not.
            Assert.True(frame.GetPixel(145, 5).IsBlack());
            Assert.False(frame.GetPixel(155, 5).IsBlack());
        }
        // The published track's width follows the applied profile, not the 150 from StartAsync.
        Assert.Equal(300, (await server.TracksAsync(session.RoomName))[0].GetProperty("width").GetInt32());

        // Closing the window while it is being captured makes the publisher raise CaptureFailed
        // with "window_closed".
        window.Dispose();
        await DeviceAgentTests.Until(() => failed == "window_closed");
    }
}
