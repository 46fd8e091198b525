/*
 * Protocol record naming a region rectangle, its accepted gestures and an enabled flag.
 */
using System.Collections.Generic;
namespace CalleLio.Client.Protocol;
public sealed record GestureRegion(string Id,NormalizedRect Rect,IReadOnlyList<string> Gestures,bool Enabled=true);
