namespace CalleLio.Client.Protocol;

/// <summary>Normalized display-space point (0-1 in each axis).</summary>
public readonly record struct NormalizedPoint(double X, double Y);

/// <summary>
/// Normalized display-space rectangle (0-1 in each axis), origin top-left.
/// </summary>
public readonly record struct NormalizedRect(double X, double Y, double W, double H);
