using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace CalleLio.Client.Wpf;

/// <summary>Options for the WPF assist adapter. The defaults are the safe reference behavior.</summary>
#pragma warning disable CA1819 // collection/func properties are plain options, not API surface
public sealed record WpfAssistOptions
{
    /// <summary>Label fragments (case-insensitive) that mark a control as destructive/financial: a
    /// focused control whose accessible label contains one is never filled or clicked.</summary>
    public static readonly IReadOnlyList<string> CommonDestructiveLabels =
    [
        "delete", "remove", "erase", "wipe", "purge", "destroy", "void", "refund", "chargeback",
        "credit note", "cancel subscription", "close account", "deactivate", "suspend", "reset",
        "restore defaults", "factory", "format", "pay", "charge", "transfer", "withdraw", "send money",
    ];

    /// <summary>The live-control tree coverage. Two-way default — the closed allowlist of catalog
    /// ops, with optimistic value publishing. One-way sets this to
    /// <see cref="AssistCoverage.Observable"/>, which drops the writes.</summary>
    public AssistCoverage Coverage { get; init; } = AssistCoverage.Interactive;

    /// <summary>How direct commanding resolves its targets. Element (default) drives exactly the
    /// <c>{callelio-id}</c> control for every op; Window drives the first enabled match of the
    /// same type in the window — the wire-compatible behavior for single-textbox test windows.</summary>
    public AssistTargeting Targeting { get; init; } = AssistTargeting.Element;

    /// <summary>Include text-editing controls (value patterns) in the tree. On by default.</summary>
    public bool IncludeTextInputs { get; init; } = true;

    /// <summary>Accessible-label fragments (case-insensitive) that mark a control destructive /
    /// financial: a focused control whose label — or whose name reflected on the target's DataContext
    /// — contains one is never textboxreplace'd, textboxappend'd or silently clicked. Empty = the
    /// gate is off.</summary>
    public IReadOnlyList<string> DenyLabelFragments { get; init; } = [];

    /// <summary>Predicate selecting which discovered elements enter the control tree (applied after
    /// the invoke/input type filters). Enables per-view curation, e.g. element names containing "Snapshot". Null = include all.</summary>
    public Func<FrameworkElement, bool>? IncludeFilter { get; init; }

    /// <summary>Cap on controls enumerated per scan — beyond it the two-way reverse index would grow
    /// without bound on a huge window. Overflow lands in the visible count ledger.</summary>
    public int MaxElements { get; init; } = 70;

    /// <summary>Scan period: walk the window, upsert the control tree, prune departures.</summary>
    public TimeSpan ScanInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>Never let the UIA <see cref="ValuePattern"/> read secure <see cref="PasswordBox"/>
    /// contents: the element KEEPS its <c>set</c> op (drift-proof passwords powered by synthetic input)
    /// but exposes no value — its vitals stay EMPTY, the auto-backfill stays off, and every
    /// value-reading op reports the value as withheld.</summary>
    public bool RedactPasswordBoxes { get; init; } = true;

    /// <summary>Opt-in WPF <see cref="AccessKey"/>-style direct key commands. Each chord that reaches a
    /// scan is advertised via <c>CAPS</c> and usable as <c>{"op":"keycmd","id":"key:&lt;chord&gt;"}</c>.
    /// Empty by default: no key command is advertised and <c>keycmd key:*</c> is refused.</summary>
    public IReadOnlyList<AssistShortcut> Shortcuts { get; init; } = [];

    /// <summary>How an opt-in AccessKey command fires its action. Bound commands (default) need keyboard
    /// focus on a surface bound to the key; routed events reach the focused logical element instead and
    /// so work while focus is on a plain control such as a grid cell editor.</summary>
    public KeyDelivery KeyDelivery { get; init; } = KeyDelivery.BoundCommandsThenRoutedEvent;
}
#pragma warning restore CA1819

/// <summary>One opt-in, explicitly destructive key-chord shortcut exposed as an AccessKey command.
/// <see cref="Run"/> executes ONLY after the agent's <c>keycmd</c> op passes BOTH validation gates
/// (the target id names a registered <c>key:&lt;chord&gt;</c> AND the chord matches <see cref="Chord"/>),
/// so client code can never be tricked into invoking an arbitrary path. The label is semantic, low
/// entropy, and identical across a finite scan so clients can assert it deterministically.
///
/// <para><b>Destructive actions run as this process.</b> Passing the wire gates means an authenticated
/// agent may INVOKE the chord's action — <b>it does not re-prompt a human at the OS.</b> Consent is
/// the embedder's design decision: it must be an intentional, opt-in input-layer convention; the
/// default surface exposes no shortcuts, and nothing here (or in the wire protocol) silently grants
/// more. Prefer gating the <i>advertisement</i> on your own explicit user opt-in — i.e. only pass
/// these shortcuts to the options you already use after you have confirmed intent out-of-band — and
/// keep destructive actions narrow and reversible where possible.</para>
/// </summary>
public sealed record AssistShortcut(string Chord, string Label, Action? Run = null);

/// <summary>The discovery ledger: counts, never a silent best-effort claim. Read it before trusting
/// the control set. It advertises the <see cref="MaxElements"/> cap unconditionally (faithful to the
/// reference agent); whether the cap was hit is visible in <c>CAPS</c> <c>disc:</c>/<c>drop:</c>.</summary>
public sealed record AssistCoverageReport(int Discovered, int Registered, int Dropped, int MaxElements);
