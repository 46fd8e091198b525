/*
 * Describes locally handled actions and key shortcuts, where each handler receives an invocation
 * (an operation, a value and an optional point) and answers with one of three result kinds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalleLio.Client;

public sealed record ActionInvocation(Protocol.ActionOperation Operation, string Value, Protocol.NormalizedPoint? Point = null);

public abstract record ActionResult
{
    /// <summary>
    /// A single shared Succeeded instance; because records compare by value, any newly built
    /// Succeeded still equals it.
    /// </summary>
    public static readonly ActionResult Ok = new Succeeded();

    public sealed record Succeeded : ActionResult;

    public sealed record Rejected(string Reason) : ActionResult;

    public sealed record NotAvailable(string Reason) : ActionResult;
}

// A handler-local API action.
public sealed record ActionDefinition(
    string Id,
    Func<ActionInvocation, Task<ActionResult>> Handler,
    string Kind = "button",
    string? Label = null,
    IReadOnlyList<Protocol.ActionOperation>? Operations = null,
    bool Enabled = true);

public sealed record KeyShortcutDefinition(
    string Chord,
    string Label,
    Func<Task<ActionResult>> Handler,
    bool Enabled = true);
