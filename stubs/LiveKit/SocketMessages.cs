// Part of the stand-in LiveKit client (stubs/LiveKit), shared with the stand-in room server
// (stubs/Server): how one whole WebSocket message is read, and how a video frame is laid out.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;

namespace LiveKit.Rtc;

internal static class SocketMessages
{
    /// <summary>Reads one whole message; null once the other side closes.</summary>
    public static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        using var stream = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return (result.MessageType, stream.ToArray());
        }
    }

    /// <summary>A frame is width, height and the track sid's length (int32, little endian), the
    /// sid (UTF-8), then the BGRA pixels, top row first.</summary>
    public static byte[] Frame(string sid, int width, int height, byte[] pixels)
    {
        var name = Encoding.UTF8.GetBytes(sid);
        var frame = new byte[12 + name.Length + width * height * 4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, width);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), height);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), name.Length);
        name.CopyTo(frame, 12);
        pixels.AsSpan(0, width * height * 4).CopyTo(frame.AsSpan(12 + name.Length));
        return frame;
    }

    public static (string Sid, int Width, int Height, byte[] Pixels) ReadFrame(byte[] frame)
    {
        var width = BinaryPrimitives.ReadInt32LittleEndian(frame);
        var height = BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(4));
        var length = BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(8));
        return (Encoding.UTF8.GetString(frame, 12, length), width, height, frame[(12 + length)..]);
    }
}
