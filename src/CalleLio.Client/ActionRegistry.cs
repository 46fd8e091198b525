/*
 * Tracks the elements and key shortcuts the client currently exposes, together with each element's
 * latest layout rectangle, and answers lookups and invocations against them. Each registration
 * returns a disposable that removes the entry again. Changes that affect the layout increment
 * Revision and raise Changed, while registering an action or toggling Enabled only raise Changed.
 * Snapshot builds the published layout from this state. HitTest resolves a point to an element,
 * and InvokeAsync runs that element's handler, turning handler exceptions into Rejected results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalleLio.Client.Protocol;
namespace CalleLio.Client; public sealed record TouchInvocation(string Phase,string Kind,NormalizedPoint Point,NormalizedPoint? Delta,Func<bool> IsAuthorized);
/// <summary>
/// CanInteract is optional, and GestureExecutor treats a null value as allowing every point.
/// </summary>
public sealed record TouchAreaDefinition(string Id,IReadOnlyList<string> Gestures,Func<TouchInvocation,Task<ActionResult>> Handler,Func<NormalizedPoint,bool>? CanInteract=null);

/// <summary>Registration for what the current wait should accept: calls and optional global keys.</summary>
public sealed class ActionRegistry
{
    /// <summary>
    /// Keyed by definition id; _order keeps the first-registration order, which sets both the
    /// Snapshot order and the HitTest priority.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new();
    private readonly List<string> _order = new();
    /// <summary>
    /// Keyed by normalized chord, so differently written forms of one chord share a single entry.
    /// </summary>
    private readonly Dictionary<string, KeyShortcutDefinition> _shortcuts = new();
    private readonly List<string> _shortcutOrder = new();

    /// <summary>
    /// Starts at 1 and only grows; GestureExecutor compares it with the value recorded at gesture
    /// start to detect that the layout has changed.
    /// </summary>
    public int Revision { get; private set; } = 1;
    public event Action? Changed;

    private sealed class Entry
    {
        public required ActionDefinition Definition;
        public NormalizedRect? Rect;
        public bool Enabled;
    }

    public IDisposable Register(ActionDefinition definition)
    {
        var created = !_entries.TryGetValue(definition.Id, out _);
        // Re-registering an existing id replaces its definition but keeps its last rectangle and
        // its original place in _order. Revision is not bumped here; a new entry has no rectangle
        // and stays out of Snapshot until UpdateRect bumps it.
        _entries[definition.Id] = new Entry { Definition = definition, Rect = _entries.TryGetValue(definition.Id, out var old) ? old.Rect : null, Enabled = definition.Enabled };
        if (created) _order.Add(definition.Id);
        Changed?.Invoke();
        return new Unregistration(this, definition.Id);
    }

    public IDisposable? RegisterShortcut(KeyShortcutDefinition definition)
    {
        var chord = KeyChord.Normalize(definition.Chord);
        // Returns null and registers nothing when the chord cannot be normalized or is forbidden.
        if (chord is null || KeyChord.IsForbidden(chord)) return null;
        // A repeated chord replaces its definition but keeps its original place in _shortcutOrder.
        if (!_shortcuts.ContainsKey(chord)) _shortcutOrder.Add(chord);
        _shortcuts[chord] = definition with { Chord = chord };
        BumpRevision();
        return new ShortcutUnregistration(this, chord);
    }

    public async Task<ActionResult> InvokeShortcutAsync(string chord)
    {
        // The incoming chord is normalized the same way as at registration, so any form that
        // normalizes to a published chord finds it.
        var normalized = KeyChord.Normalize(chord);
        if (normalized is null || !_shortcuts.TryGetValue(normalized, out var shortcut))
            return new ActionResult.NotAvailable("shortcut_not_published");
        if (!shortcut.Enabled) return new ActionResult.NotAvailable("shortcut_disabled");
        try
        {
            return await shortcut.Handler().ConfigureAwait(false);
        }
        catch (Exception exception) { return new ActionResult.Rejected(exception.Message); }
    }

    private sealed class Unregistration(ActionRegistry registry, string id) : IDisposable
    {
        public void Dispose()
        {
            // Remove returns false for an id that is already gone, so a second Dispose changes
            // nothing and bumps nothing.
            if (registry._entries.Remove(id))
            {
                registry._order.Remove(id);
                registry.BumpRevision();
            }
        }
    }

    private sealed class ShortcutUnregistration(ActionRegistry registry, string chord) : IDisposable
    {
        public void Dispose()
        {
            if (registry._shortcuts.Remove(chord))
            {
                registry._shortcutOrder.Remove(chord);
                registry.BumpRevision();
            }
        }
    }

    public void UpdateRect(string id, NormalizedRect rect)
    {
        if (!_entries.TryGetValue(id, out var entry)) return;
        // Counts as moved when there was no rectangle before or when any value changes by more
        // than 0.001. For example, X going from 0.5 to 0.5008 stores the new rectangle without
        // bumping Revision.
        var moved = entry.Rect is not { } old
            || Math.Abs(old.X - rect.X) > .001 || Math.Abs(old.Y - rect.Y) > .001
            || Math.Abs(old.W - rect.W) > .001 || Math.Abs(old.H - rect.H) > .001;
        entry.Rect = rect;
        if (moved) BumpRevision();
    }

    public void SetEnabled(string id, bool enabled)
    {
        if (!_entries.TryGetValue(id, out var entry) || entry.Enabled == enabled) return;
        entry.Enabled = enabled;
        // Enabled appears in Snapshot, yet this only raises Changed and leaves Revision unchanged.
        Changed?.Invoke();
    }

    private void BumpRevision()
    {
        Revision += 1;
        Changed?.Invoke();
    }

    /// <summary>Call when content under an element may have shifted without registry events.</summary>
    public void InvalidateLayout() => BumpRevision();

    public LayoutDeltaPayload Snapshot()
    {
        var elements = new List<LayoutElement>();
        foreach (var id in _order)
        {
            var entry = _entries[id];
            // Elements that never received a rectangle are left out of the layout.
            if (entry.Rect is not { } rect) continue;
            elements.Add(new LayoutElement(
                entry.Definition.Id,
                rect,
                entry.Definition.Kind,
                entry.Enabled,
                entry.Definition.Operations ?? (entry.Definition.Kind == "text" ? [ActionOperation.SetValue] : [ActionOperation.Activate]),
                entry.Definition.Label));
        }
        // shortcuts stays null, not an empty list, when no shortcut is registered.
        List<KeyShortcut>? shortcuts = null;
        if (_shortcutOrder.Count > 0)
        {
            shortcuts = [];
            foreach (var chord in _shortcutOrder)
            {
                var definition = _shortcuts[chord];
                shortcuts.Add(new KeyShortcut(chord, definition.Label, definition.Enabled));
            }
        }
        return new LayoutDeltaPayload(Revision, elements, shortcuts);
    }

    /// <summary>Registration order wins; deliberately not smallest-area or z-order inference.</summary>
    public string? HitTest(NormalizedPoint point) =>
        _order.FirstOrDefault(id => _entries[id].Rect is { } rect
            && point.X >= rect.X && point.X <= rect.X + rect.W
            && point.Y >= rect.Y && point.Y <= rect.Y + rect.H)
            is { } id ? _entries[id].Definition.Id : null;

    public async Task<ActionResult> InvokeAsync(string? id, ActionInvocation invocation)
    {
        // An element without a rectangle is refused with the same reason as an unknown or null id.
        if (id is null || !_entries.TryGetValue(id, out var entry) || entry.Rect is null)
            return new ActionResult.NotAvailable("no_registered_element_at_point");
        if (!entry.Enabled) return new ActionResult.NotAvailable("element_disabled");
        var operations = entry.Definition.Operations ?? (entry.Definition.Kind == "text" ? [ActionOperation.SetValue] : [ActionOperation.Activate]);
        // The requested operation must appear in the element's list, whether explicit or
        // defaulted.
        if (!operations.Contains(invocation.Operation)) return new ActionResult.NotAvailable("operation_not_supported");
        try { return await entry.Definition.Handler(invocation).ConfigureAwait(false); }
        catch (Exception exception) { return new ActionResult.Rejected(exception.Message); }
    }
}
