using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using CalleLio.Client.Protocol;
namespace CalleLio.Client; public sealed record TouchInvocation(string Phase,string Kind,NormalizedPoint Point,NormalizedPoint? Delta,Func<bool> IsAuthorized);
/// <summary>
/// CanInteract left null means every point is accepted; the executor treats a missing check as true
/// before each handler call.
/// </summary>
public sealed record TouchAreaDefinition(string Id,IReadOnlyList<string> Gestures,Func<TouchInvocation,Task<ActionResult>> Handler,Func<NormalizedPoint,bool>? CanInteract=null);
