/*
 * Grabs the primary display on a background loop at the size given by its system metrics. Each
 * frame gets the current masks at full resolution, is downscaled to an even-sized frame, and is
 * pushed into a LiveKit video source published as a screen-share track without simulcast.
 * StartAsync and disposal take _lifecycle in turn. _sync guards the mask list, the stop flag and
 * the loop's token source, and the loop checks _stopping under it before every push.
 * StopPublishing only cancels the loop; DisposeCoreAsync waits for the loop to finish before it
 * unpublishes and releases the source.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using LiveKit.Proto;
using LiveKit.Rtc;
using CalleLio.Client.Protocol;

namespace CalleLio.Client.LiveKit;

/// <summary>Captures the Windows primary display, masks it, and publishes it as a screen-share track to the room.</summary>
public sealed class ScreenCapturePublisher : IDisposable, IAsyncDisposable
{
    private readonly object _sync = new();
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly List<NormalizedRect> _masks = new();
    private volatile bool _stopping;
    private Task _disposeTask;
    /// <summary>
    /// Starts as a completed task so disposal can await it even if capture never started.
    /// </summary>
    private Task _captureTask = Task.CompletedTask;
    private CancellationTokenSource _loop;
    private VideoSource _source;
    private LocalTrackPublication _publication;
    private Room _room;
    public int Width { get; private set; }
    public int Height { get; private set; }

    public void SetMasks(IEnumerable<NormalizedRect> masks)
    {
        lock (_sync) { _masks.Clear(); _masks.AddRange(masks); }
    }

    public async Task StartAsync(Room room, int maxWidth = 1280, int framesPerSecond = 12, CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An instance starts once; after a stop it cannot be restarted.
            if (_stopping || _source != null) throw new InvalidOperationException("Capture already started or stopped.");
            if (maxWidth < 2 || framesPerSecond is < 1 or > 60) throw new ArgumentOutOfRangeException(nameof(maxWidth));
            _loop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var bounds = ScreenBounds();
            // Example: a 2560x1440 screen with maxWidth 1280 gives scale 0.5 and a 1280x720 frame.
            // Screens narrower than maxWidth are never upscaled.
            var scale = Math.Min(1d, (double)maxWidth / bounds.Width);
            // Clearing the low bit rounds down to an even size; for example, a width of 1365
            // becomes 1364.
            Width = (int)(bounds.Width * scale) & ~1;
            Height = (int)(bounds.Height * scale) & ~1;
            var participant = room.LocalParticipant ?? throw new InvalidOperationException("Connect the room before starting screen capture.");
            _room = room;
            _source = new VideoSource(Width, Height);
            var track = _source.CreateTrack("screen");
            _publication = await participant.PublishTrackAsync(track, new TrackPublishOptions
            {
                Source = TrackSource.SourceScreenshare,
                Simulcast = false,
                VideoEncoding = new VideoEncodingOptions { MaxBitrate = 1_500_000, MaxFramerate = (uint)framesPerSecond }
            }, _loop.Token).ConfigureAwait(false);
            // If StopPublishing ran during the publish await, the loop is never started.
            if (!_stopping) _captureTask = Task.Run(() => CaptureLoop(bounds, framesPerSecond, _loop.Token));
        }
        catch { _source?.Dispose(); _source = null; throw; }
        finally { _lifecycle.Release(); }
    }

    private void CaptureLoop(Rectangle bounds, int fps, CancellationToken token)
    {
        var interval = TimeSpan.FromSeconds(1d / fps);
        var clock = Stopwatch.StartNew();
        // The buffers are allocated once per loop and reused for every frame.
        using var capture = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using var captureGraphics = Graphics.FromImage(capture);
        using var scaled = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using var scaledGraphics = Graphics.FromImage(scaled); scaledGraphics.InterpolationMode = InterpolationMode.Bilinear;
        var bytes = new byte[Width * Height * 4];
        while (!token.IsCancellationRequested)
        {
            var started = clock.Elapsed;
            try
            {
                captureGraphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                NormalizedRect[] masks;
                // Takes a snapshot of the masks under the lock so SetMasks can run while a frame
                // is being processed.
                lock (_sync) masks = _masks.ToArray();
                // Masks are applied before scaling, so the push below is given an empty mask list.
                FramePipeline.Mask(captureGraphics, bounds.Width, bounds.Height, masks);
                scaledGraphics.DrawImage(capture, new Rectangle(0, 0, Width, Height));
                // StopPublishing sets the flag under the same lock, so no frame is pushed after it
                // returns. The timestamp is in microseconds: ElapsedTicks divided by the number of
                // ticks per microsecond.
                lock (_sync) if (!_stopping && _source is { } source)
                    FramePipeline.Push(scaled, scaledGraphics, Width, Height, Array.Empty<NormalizedRect>(), bytes, source, clock.ElapsedTicks / (Stopwatch.Frequency / 1_000_000));
            }
            catch when (token.IsCancellationRequested) { return; }
            catch { /* skip frames that fail to capture */ }
            // Sleeps for the rest of the interval. At 15 fps the interval is about 66.7 ms, so a
            // 20 ms frame waits about 46.7 ms, while an overrunning frame starts the next one at
            // once. Cancellation wakes the wait early.
            var wait = interval - (clock.Elapsed - started);
            if (wait > TimeSpan.Zero) token.WaitHandle.WaitOne(wait);
        }
    }

    private static Rectangle ScreenBounds()
    {
        // Win32 SM_CXSCREEN and SM_CYSCREEN give the primary display's width and height in pixels.
        var width = NativeMethods.GetSystemMetrics(0);
        var height = NativeMethods.GetSystemMetrics(1);
        return new Rectangle(0, 0, width, height);
    }

    public void StopPublishing()
    {
        // Cancels under _sync so it cannot interleave with DisposeCoreAsync disposing and clearing
        // _loop.
        lock (_sync) { _stopping = true; _loop?.Cancel(); }
    }
    public void Dispose() { StopPublishing(); _ = DisposeAsync(); }
    /// <summary>
    /// Disposal starts once, and every caller shares the same task.
    /// </summary>
    public ValueTask DisposeAsync() { StopPublishing(); lock (_sync) return new ValueTask(_disposeTask ??= DisposeCoreAsync()); }
    private async Task DisposeCoreAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // The loop must exit before the source is disposed, because the loop pushes frames
            // into it.
            await _captureTask.ConfigureAwait(false);
            if (_publication is { } publication && _room?.LocalParticipant is { } participant)
            {
                try
                {
                    // Unpublishing is limited to 3 seconds and its failure is ignored, so disposal
                    // goes on to release the source.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await participant.UnpublishTrackAsync(publication.Sid, timeout.Token).ConfigureAwait(false);
                }
                catch { }
            }
            _source?.Dispose();
            _source = null;
            _publication = null;
            _room = null;
            lock (_sync) { _loop?.Dispose(); _loop = null; }
        }
        finally { _lifecycle.Release(); }
    }
    private static class NativeMethods { [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index); }
}
