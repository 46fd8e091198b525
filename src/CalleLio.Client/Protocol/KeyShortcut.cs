namespace CalleLio.Client.Protocol;

/// <summary>A key capability the current host target advertises in its key layout (protocol.md §23.1).</summary>
public sealed record KeyShortcut(string Chord, string Label, bool Enabled = true);
