/*
 * Immutable record that places one element in normalized coordinates and lists the operations it
 * accepts.
 */
using System.Collections.Generic;

namespace CalleLio.Client.Protocol;

public sealed record LayoutElement(
    string Id,
    NormalizedRect Rect,
    string Kind,
    bool Enabled,
    IReadOnlyList<ActionOperation> Operations,
    string? Label = null);
