/*
 * Wire payload records for gestures, capture quality and consent, each naming its message type
 * through an overridden Type, plus a table of named capture profiles.
 */
namespace CalleLio.Client.Protocol;

public sealed record GesturePayload(string Phase, string GestureId, string RegionId, string Kind, NormalizedPoint Point, NormalizedPoint? Delta = null) : WirePayload
{
    /// <summary>
    /// The phase forms the type suffix, so phase "update" gives "gesture.update".
    /// </summary>
    public override string Type => $"gesture.{Phase}";
    /// <summary>
    /// Only update-phase gestures are sent unreliably; every other phase is reliable.
    /// </summary>
    public override bool Reliable => Phase != "update";
}

public sealed record QualityRequestPayload(string Profile) : WirePayload
{
    public override string Type => "quality.request";
}

public sealed record QualityStatePayload(string Profile, int Width, int Height, double Fps, int MaxBitrate, string Status = "applied", double? CaptureMs = null, long? FramesPublished = null, long? DroppedFrames = null) : WirePayload
{
    public override string Type => "quality.state";
}

public sealed record CaptureProfile(string Name, int MaxEdge, int Fps, int MaxBitrate)
{
    /// <summary>
    /// Matching is exact and case-sensitive; "balanced" yields a 1280 max edge, 12 fps and a
    /// 1,000,000 bitrate, and any other name gives null.
    /// </summary>
    public static CaptureProfile? Find(string name) => name switch
    {
        "auto" => new(name, 1600, 15, 2_000_000),
        "high" => new(name, 1920, 15, 3_000_000),
        "balanced" => new(name, 1280, 12, 1_000_000),
        "saver" => new(name, 854, 8, 400_000),
        _ => null,
    };
}

public sealed record ConsentStatePayload(bool ControlPreauthorized) : WirePayload
{
    public override string Type => "consent.state";
}
