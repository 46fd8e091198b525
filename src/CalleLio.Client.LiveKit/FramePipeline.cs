using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using LiveKit.Proto;
using LiveKit.Rtc;
using CalleLio.Client.Protocol;

namespace CalleLio.Client.LiveKit;

/// <summary>
/// Helpers that black out private screen areas before a frame leaves the process; masks are applied
/// to the pixels themselves, so nothing under a mask is ever sent.
/// </summary>
internal static class FramePipeline
{
    internal static void Mask(
        Graphics graphics, int width, int height, IReadOnlyList<NormalizedRect> masks, int offsetX = 0, int offsetY = 0)
    {
        foreach (var raw in masks)
        {
            // Rects that clip to nothing come back null and are skipped, so an empty or fully
            // off-screen mask draws nothing.
            var clipped = LayoutBudget.Clip(raw);
            if (clipped is null) continue;
            var mask = clipped.Value;
            // Edges round outward (floor for left/top, ceiling for right/bottom) so a mask never
            // leaves a partly covered pixel; e.g. X=0.1, W=0.25 on width 1000 covers columns 100
            // to 350.
            var left = (int)Math.Floor(mask.X * width);
            var top = (int)Math.Floor(mask.Y * height);
            var right = (int)Math.Ceiling((mask.X + mask.W) * width);
            var bottom = (int)Math.Ceiling((mask.Y + mask.H) * height);
            graphics.FillRectangle(Brushes.Black, offsetX + left, offsetY + top, right - left, bottom - top);
        }
    }

    /// <summary>Masks <paramref name="frame"/> in place with the same routine as
    /// <see cref="Mask"/>, copies its pixels row by row into the reused
    /// <paramref name="buffer"/> and hands that buffer to <paramref name="source"/> as a
    /// BGRA video frame.</summary>
    public static void Push(Bitmap frame, Graphics frameGfx, int width, int height,
        IReadOnlyList<NormalizedRect> masks, byte[] buffer, VideoSource source, long timestampUs)
    {
        // Masking must happen before LockBits, since the copy below reads the final pixels that
        // are sent.
        Mask(frameGfx, width, height, masks);
        var data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // The buffer is tightly packed at 4 bytes per pixel, while data.Stride may include
            // padding, so rows are copied one at a time; buffer must hold at least width*height*4
            // bytes.
            var stride = width * 4;
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * stride, stride);
            }
        }
        finally
        {
            // Unlock runs even when a copy throws, so the bitmap is not left locked for the next
            // frame.
            frame.UnlockBits(data);
        }

        // Format32bppArgb is laid out in memory as B,G,R,A — the BGRA buffer type.
        var video = new VideoFrame(width, height, VideoBufferType.Bgra, buffer, new Dictionary<string, object>());
        source.CaptureFrame(video, timestampUs);
    }
}
