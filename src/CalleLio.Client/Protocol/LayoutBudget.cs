namespace CalleLio.Client.Protocol;

/// <summary>
/// Snapshot budget constants and rect rounding (protocol.md §22.1).
/// </summary>
public static class LayoutBudget
{
    /// <summary>Encrypted data payload ceiling (§22.1).</summary>
    public const int MaxDataPacketBytes = 15 * 1024;

    /// <summary>Target serialized snapshot size.</summary>
    public const int TargetSnapshotBytes = 13 * 1024;

    /// <summary>Recommended maximum element count; the serialized budget wins.</summary>
    public const int RecommendedMaxElements = 70;

    /// <summary>Label character cap (§22.1).</summary>
    public const int MaxLabelLength = 32;

    /// <summary>Decimal places kept for normalized rect values.</summary>
    public const int RectPrecision = 4;

    /// <summary>Rounds each component to <see cref="RectPrecision"/> decimal places.</summary>
    public static NormalizedRect Round(NormalizedRect rect) => new(
        Math.Round(rect.X, RectPrecision),
        Math.Round(rect.Y, RectPrecision),
        Math.Round(rect.W, RectPrecision),
        Math.Round(rect.H, RectPrecision));

    /// <summary>Clips the rect to 0..1 on both axes; null when nothing is left.</summary>
    public static NormalizedRect? Clip(NormalizedRect rect)
    {
        var left = Math.Clamp(rect.X, 0, 1);
        var top = Math.Clamp(rect.Y, 0, 1);
        var right = Math.Clamp(rect.X + rect.W, 0, 1);
        var bottom = Math.Clamp(rect.Y + rect.H, 0, 1);
        return right > left && bottom > top ? new NormalizedRect(left, top, right - left, bottom - top) : null;
    }
}
