/*
 * Tests the client registry that publishes actionable elements and keyboard shortcuts as layout
 * snapshots, the helpers that clip and round rects, and the reconnect retry policy. The registry
 * tests show that an element is published only once it has a rect, that the revision counts only
 * changes a peer would see, that hit testing follows registration order, and that invocation
 * reports failures as result values instead of throwing. The reconnect tests pass in a delay
 * function, so the schedule is recorded without any real waiting.
 */
using CalleLio.Client;
using CalleLio.Client.Protocol;
using Xunit;

namespace CalleLio.Tests;

public class ActionRegistryTests
{
    private static Task<ActionResult> Ok(ActionInvocation _) => Task.FromResult(ActionResult.Ok);

    [Fact]
    public void SnapshotKeepsRegistrationOrderAndLeavesOutElementsWithoutRect()
    {
        // "hidden" never gets a rect, so it is left out of the snapshot. Registering "b" again
        // replaces its label but keeps its first position and its rect.
        var registry = new ActionRegistry();
        registry.Register(new ActionDefinition("b", Ok, Label: "B"));
        registry.Register(new ActionDefinition("hidden", Ok));
        registry.Register(new ActionDefinition("a", Ok, Kind: "text"));
        registry.UpdateRect("a", new NormalizedRect(0, 0, 0.5, 0.5));
        registry.UpdateRect("b", new NormalizedRect(0.5, 0, 0.5, 0.5));
        registry.Register(new ActionDefinition("b", Ok, Label: "B2"));
        var snapshot = registry.Snapshot();
        Assert.Equal(["b", "a"], snapshot.Elements.Select(e => e.Id));
        Assert.Equal("B2", snapshot.Elements[0].Label);
        // The default kind offers only Activate, and the "text" kind offers only SetValue.
        Assert.Equal([ActionOperation.Activate], snapshot.Elements[0].Operations);
        Assert.Equal([ActionOperation.SetValue], snapshot.Elements[1].Operations);
        // With no shortcuts registered, Shortcuts is null rather than an empty list.
        Assert.Null(snapshot.Shortcuts);
    }

    [Fact]
    public void RevisionBumpsOnMovesShortcutsAndRemovalsOnly()
    {
        var registry = new ActionRegistry();
        var changes = 0;
        registry.Changed += () => changes++;
        var registration = registry.Register(new ActionDefinition("a", Ok));
        Assert.Equal(1, registry.Revision);
        registry.UpdateRect("a", new NormalizedRect(0.5, 0.5, 0.1, 0.1));
        Assert.Equal(2, registry.Revision);
        // Moving X by 0.0008 does not bump the revision, yet the snapshot shows the new X, so
        // small moves are stored without being published.
        registry.UpdateRect("a", new NormalizedRect(0.5008, 0.5, 0.1, 0.1));
        Assert.Equal(2, registry.Revision);
        Assert.Equal(0.5008, registry.Snapshot().Elements[0].Rect.X);
        // Moving X to 0.502 is large enough to bump the revision.
        registry.UpdateRect("a", new NormalizedRect(0.502, 0.5, 0.1, 0.1));
        Assert.Equal(3, registry.Revision);
        registry.SetEnabled("a", false);
        Assert.Equal(3, registry.Revision);
        // Registering and then disposing a shortcut bumps the revision twice, from 3 to 5.
        registry.RegisterShortcut(new KeyShortcutDefinition("ctrl+s", "Save", () => Task.FromResult(ActionResult.Ok)))!.Dispose();
        Assert.Equal(5, registry.Revision);
        registration.Dispose();
        // The second Dispose does nothing, so the revision goes up only once, to 6.
        registration.Dispose();
        Assert.Equal(6, registry.Revision);
        registry.InvalidateLayout();
        Assert.Equal(7, registry.Revision);
        // Changed fired eight times against seven revision bumps, so one of the updates that did
        // not bump the revision still raised it.
        Assert.Equal(8, changes);
    }

    [Fact]
    public void HitTestTakesTheFirstRegisteredElementUnderThePoint()
    {
        var registry = new ActionRegistry();
        registry.Register(new ActionDefinition("big", Ok));
        registry.Register(new ActionDefinition("small", Ok));
        // "small" lies fully inside "big", but "big" wins because it was registered first, even
        // though its rect was set later.
        registry.UpdateRect("small", new NormalizedRect(0.4, 0.4, 0.1, 0.1));
        registry.UpdateRect("big", new NormalizedRect(0, 0, 1, 0.5));
        Assert.Equal("big", registry.HitTest(new NormalizedPoint(0.45, 0.45)));
        // The point (1, 0.5) sits on big's far corner and still hits, so edges count as inside.
        Assert.Equal("big", registry.HitTest(new NormalizedPoint(1, 0.5)));
        // The point (0.5, 0.51) is just below big and outside small, whose y runs from 0.4 to 0.5.
        Assert.Null(registry.HitTest(new NormalizedPoint(0.5, 0.51)));
    }

    [Fact]
    public async Task InvokeReportsEachOutcome()
    {
        var registry = new ActionRegistry();
        string? received = null;
        registry.Register(new ActionDefinition("name", i => { received = i.Value; return Task.FromResult(ActionResult.Ok); }, Kind: "text"));
        registry.Register(new ActionDefinition("boom", _ => throw new InvalidOperationException("broken")));
        registry.Register(new ActionDefinition("off", Ok, Enabled: false));
        registry.Register(new ActionDefinition("norect", Ok));
        foreach (var id in new[] { "name", "boom", "off" }) registry.UpdateRect(id, new NormalizedRect(0, 0, 1, 1));
        var set = new ActionInvocation(ActionOperation.SetValue, "Ann");
        Assert.Equal(ActionResult.Ok, await registry.InvokeAsync("name", set));
        Assert.Equal("Ann", received);
        // SetValue reached the handler with its value, while Activate on a text element is
        // reported as unsupported.
        Assert.Equal(new ActionResult.NotAvailable("operation_not_supported"), await registry.InvokeAsync("name", set with { Operation = ActionOperation.Activate }));
        // An exception from the handler becomes Rejected carrying the exception's message.
        Assert.Equal(new ActionResult.Rejected("broken"), await registry.InvokeAsync("boom", new ActionInvocation(ActionOperation.Activate, "")));
        Assert.Equal(new ActionResult.NotAvailable("element_disabled"), await registry.InvokeAsync("off", new ActionInvocation(ActionOperation.Activate, "")));
        // An element with no rect is reported the same way as a missing element or a null id.
        Assert.Equal(new ActionResult.NotAvailable("no_registered_element_at_point"), await registry.InvokeAsync("norect", new ActionInvocation(ActionOperation.Activate, "")));
        Assert.Equal(new ActionResult.NotAvailable("no_registered_element_at_point"), await registry.InvokeAsync(null, new ActionInvocation(ActionOperation.Activate, "")));
    }

    [Fact]
    public async Task ShortcutsAreNormalizedRefusedWhenForbiddenAndInvoked()
    {
        var registry = new ActionRegistry();
        var runs = 0;
        // A forbidden chord and a chord that does not parse are both refused with null.
        Assert.Null(registry.RegisterShortcut(new KeyShortcutDefinition("alt+F4", "Close", () => Task.FromResult(ActionResult.Ok))));
        Assert.Null(registry.RegisterShortcut(new KeyShortcutDefinition("Ctrl+Nope", "Bad", () => Task.FromResult(ActionResult.Ok))));
        registry.RegisterShortcut(new KeyShortcutDefinition("shift+ctrl+s", "Save all", () => { runs++; return Task.FromResult(ActionResult.Ok); }));
        registry.RegisterShortcut(new KeyShortcutDefinition("F5", "Reload", () => Task.FromResult(ActionResult.Ok), Enabled: false));
        registry.RegisterShortcut(new KeyShortcutDefinition("F6", "Fail", () => throw new InvalidOperationException("no")));
        // Chords are stored in normalized form and listed in registration order, and disabled
        // shortcuts are still listed.
        Assert.Equal(["Ctrl+Shift+S", "F5", "F6"], registry.Snapshot().Shortcuts!.Select(s => s.Chord));
        Assert.Equal(ActionResult.Ok, await registry.InvokeShortcutAsync("Ctrl+Shift+S"));
        Assert.Equal(1, runs);
        // Lookup by chord ignores case, and a disabled shortcut reports shortcut_disabled.
        Assert.Equal(new ActionResult.NotAvailable("shortcut_disabled"), await registry.InvokeShortcutAsync("f5"));
        Assert.Equal(new ActionResult.Rejected("no"), await registry.InvokeShortcutAsync("F6"));
        Assert.Equal(new ActionResult.NotAvailable("shortcut_not_published"), await registry.InvokeShortcutAsync("Ctrl+S"));
    }

    /// <summary>
    /// Worked cases: x from -0.5 to 0.5 clips to 0 to 0.5. A rect from (0.8, 0.9) to (1.3, 1.4)
    /// clips to width 0.2 and height 0.1. A rect lying fully outside, or one with zero width, gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData(-0.5, 0.2, 1, 0.3, 0d, 0.2, 0.5, 0.3)]
    [InlineData(0.8, 0.9, 0.5, 0.5, 0.8, 0.9, 0.2, 0.1)]
    [InlineData(1.2, 0, 0.5, 0.5, null, 0, 0, 0)]
    [InlineData(0.2, 0.2, 0, 0.5, null, 0, 0, 0)]
    public void LayoutBudgetClipsToTheUnitSquare(double x, double y, double w, double h, double? cx, double cy, double cw, double ch)
    {
        var clipped = LayoutBudget.Clip(new NormalizedRect(x, y, w, h));
        if (cx is null) Assert.Null(clipped);
        else Assert.Equal(new NormalizedRect(cx.Value, cy, cw, ch), LayoutBudget.Round(clipped!.Value));
    }

    [Fact]
    public void LayoutBudgetRoundsToFourPlaces() =>
        Assert.Equal(new NormalizedRect(0.1235, 0, 1, 0.3333), LayoutBudget.Round(new NormalizedRect(0.12345678, 0.00001, 1, 1 / 3d)));
}

public class ReconnectPolicyTests
{
    [Fact]
    public async Task RetriesOnTheScheduleUntilAnAttemptSucceeds()
    {
        var waits = new List<TimeSpan>();
        // Four attempts with a two-step schedule, and the delay function records each wait instead
        // of sleeping.
        var policy = new ReconnectPolicy(4, [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)], (d, _) => { waits.Add(d); return Task.CompletedTask; });
        // Attempt 2 throws IOException, which counts as a failed attempt and does not end the run.
        // Attempt 4 succeeds.
        var ok = await policy.RunAsync((attempt, _) => attempt == 2 ? throw new IOException() : Task.FromResult(attempt == 4));
        Assert.True(ok);
        // Four delays are recorded for four attempts. After the first 1 s, the last schedule entry
        // of 3 s is repeated.
        Assert.Equal([1, 3, 3, 3], waits.Select(w => w.TotalSeconds));
        // The default schedule gives 15 s for attempt 7 and 1 s for attempt 0, so an attempt below
        // 1 gets the first delay.
        Assert.Equal(TimeSpan.FromSeconds(15), new ReconnectPolicy().DelayFor(7));
        Assert.Equal(TimeSpan.FromSeconds(1), new ReconnectPolicy().DelayFor(0));
    }

    [Fact]
    public async Task GivesUpAfterMaxAttemptsAndStopsOnCancellation()
    {
        var tries = 0;
        var policy = new ReconnectPolicy(3, delay: (_, _) => Task.CompletedTask);
        // With a limit of 3 and no success, exactly three attempts run and the result is false.
        Assert.False(await policy.RunAsync((_, _) => { tries++; return Task.FromResult(false); }));
        Assert.Equal(3, tries);
        using var cancel = new CancellationTokenSource();
        // An OperationCanceledException thrown while the token is cancelled is passed on to the
        // caller, not retried.
        await Assert.ThrowsAsync<OperationCanceledException>(() => policy.RunAsync((_, _) => { cancel.Cancel(); throw new OperationCanceledException(); }, cancel.Token));
        // With a token that is already cancelled, the run throws a cancellation exception,
        // possibly a derived type.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => policy.RunAsync((_, _) => Task.FromResult(false), cancel.Token));
    }
}
