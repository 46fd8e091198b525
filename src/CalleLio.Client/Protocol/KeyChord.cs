using System.Text.RegularExpressions;

namespace CalleLio.Client.Protocol;

/// <summary>
/// Key chord vocabulary (protocol.md §23.3).
/// </summary>
public readonly record struct KeyChord(IReadOnlyList<string> Modifiers, string Key)
{
    /// <summary>Canonical modifier order: Ctrl, Alt, Shift, Meta (command / win / cmd normalize to Meta).</summary>
    public static readonly IReadOnlyList<string> ModifierOrder = ["Ctrl", "Alt", "Shift", "Meta"];

    /// <summary>
    /// Named non-character keys (plus F1..F24 and A-Z / 0-9). Only enumerated
    /// keys are valid; there is no generic "VK_XXXX" fallback.
    /// </summary>
    public static readonly IReadOnlyList<string> NamedKeys = ["Escape", "Enter", "Tab", "Space",
        "Backspace", "Delete", "Insert", "Home", "End", "PageUp", "PageDown", "Up", "Down", "Left", "Right"];

    /// <summary>Session-destabilizing chords the product never sends (§23.3), canonicalized.</summary>
    public static readonly IReadOnlyList<string> Forbidden =
        ["Ctrl+Alt+Delete", "Alt+Tab", "Alt+F4", "Meta+L", "Meta+D", "Ctrl+Shift+Escape"];

    /// <summary>
    /// Accepts F1 through F24 only; F0 and F25 fail.
    /// </summary>
    private static readonly Regex FunctionKey = new(@"^F([1-9]|1[0-9]|2[0-4])$", RegexOptions.Compiled);
    private static readonly Regex CharacterKey = new("^[A-Z0-9]$", RegexOptions.Compiled);

    public override string ToString() => string.Join("+", Modifiers.Append(Key));

    public bool Has(string modifier) => Modifiers.Contains(modifier);

    public static bool IsForbidden(string chord) =>
        Forbidden.Any(entry => string.Equals(entry, chord, StringComparison.OrdinalIgnoreCase));

    /// <summary>Parses "Ctrl+Shift+A" style text into canonical modifier order. Delimiter is '+'.</summary>
    public static bool TryParse(string text, out KeyChord chord)
    {
        chord = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Empty segments are dropped, so "Ctrl++A" parses like "Ctrl+A", and the last remaining
        // segment is always the key.
        var parts = text.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        if (parts.Length == 0)
            return false;

        var key = NormalizeKey(parts[^1]);
        if (key is null)
            return false;

        var modifiers = new List<string>();
        for (var index = 0; index < parts.Length - 1; index++)
        {
            var modifier = NormalizeModifier(parts[index]);
            // Aliases that map to the same modifier count as repeats, so "Win+Cmd+A" fails.
            if (modifier is null || modifiers.Contains(modifier))
                return false;
            modifiers.Add(modifier);
        }

        // Output order follows ModifierOrder, not input order: "shift+ctrl+a" yields
        // "Ctrl+Shift+A".
        chord = new KeyChord(ModifierOrder.Where(modifiers.Contains).ToArray(), key);
        return true;
    }

    /// <summary>Canonicalize for advertisement/dispatch (§23.3); null when the text is not a valid chord.</summary>
    public static string? Normalize(string text) => TryParse(text, out var chord) ? chord.ToString() : null;

    private static string? NormalizeModifier(string raw) => raw.ToLowerInvariant() switch
    {
        "ctrl" or "control" => "Ctrl",
        "alt" => "Alt",
        "shift" => "Shift",
        "meta" or "command" or "win" or "cmd" => "Meta",
        _ => null,
    };

    private static string? NormalizeKey(string raw)
    {
        if (raw.Length == 0)
            return null;
        // Single letters and function keys are upper-cased, while named keys take their canonical
        // casing from NamedKeys.
        var upper = raw.ToUpperInvariant();
        if (CharacterKey.IsMatch(upper) || FunctionKey.IsMatch(upper))
            return upper;
        return NamedKeys.FirstOrDefault(named => string.Equals(named, raw, StringComparison.OrdinalIgnoreCase));
    }
}
