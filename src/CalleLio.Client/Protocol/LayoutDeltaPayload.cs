using System.Collections.Generic;

namespace CalleLio.Client.Protocol;

/// <summary>
/// Full layout snapshot (host→client). Wire id `layout.delta`. Spec: <c>spec/protocol.md#layout-delta-payload</c>.
/// </summary>
public sealed record LayoutDeltaPayload
(
    int Revision,
    IReadOnlyList<LayoutElement> Elements,
    IReadOnlyList<KeyShortcut>? Shortcuts = null
) : WirePayload
{
    /// <summary>
    /// This string is the wire id that selects this record, so it must match the host's type name
    /// exactly.
    /// </summary>
    public override string Type => "layout.delta";
}
