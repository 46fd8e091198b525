/*
 * Runs at most one touch gesture at a time against a touch area from the registry, passing each
 * phase payload to that area's handler. A "start" claims the single active slot under a lock, and
 * every later payload must match its gesture id, region and kind. A step cancels the gesture when
 * authorization fails, when Revision differs from the value recorded at start, or when the region
 * now resolves to a different area. A watchdog checking every 250 ms cancels a gesture that has
 * been idle for 2 seconds. Cancelling clears the slot and sends the handler a "cancel" invocation.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalleLio.Client.Protocol;
namespace CalleLio.Client;
sealed class GestureExecutor:IDisposable{private ActionRegistry registry;private readonly object _sync=new();private Active? _active;private long _lastUpdate;private readonly Stopwatch _clock=Stopwatch.StartNew();private Timer? _watchdog;public GestureExecutor(ActionRegistry registry){this.registry=registry;}
public async Task<ActionResult> HandleAsync(GesturePayload payload,int revision,Func<bool> authorized){Active? active;lock(_sync)active=_active;
if(payload.Phase is "start"){if(active is not null)return new ActionResult.Rejected("gesture_busy");
var area=registry.GetTouchArea(payload.RegionId);if(area is null||!area.Gestures.Contains(payload.Kind))return new ActionResult.NotAvailable("gesture_not_supported");
// The slot is checked again under the lock because another call may have started a gesture after
// the unlocked read above.
active=new Active(payload,area,revision,authorized);lock(_sync){if(_active is not null)return new ActionResult.Rejected("gesture_busy");_active=active;_lastUpdate=_clock.ElapsedMilliseconds;}
// The timer is created on the first start only and then kept for the executor's lifetime.
_watchdog??=new Timer(_=>Check(),null,250,250);}
if(active is null||active.Payload.GestureId!=payload.GestureId||active.Payload.RegionId!=payload.RegionId||active.Payload.Kind!=payload.Kind)return new ActionResult.Rejected("gesture_not_active");
if(payload.Phase=="cancel"){Cancel();return ActionResult.Ok;}
if(!authorized()||active.Revision!=registry.Revision||registry.GetTouchArea(payload.RegionId)!=active.Area){Cancel();return new ActionResult.Rejected("gesture_invalidated");}
lock(_sync){if(_active?.Payload.GestureId!=payload.GestureId)return new ActionResult.Rejected("gesture_cancelled");
_lastUpdate=_clock.ElapsedMilliseconds;
_active=active with{Payload=payload};}
// Payload deltas are cumulative, and the handler receives the increment since the previous
// payload; the previous payload is still held by the local active. For example, a previous delta
// of (0.1, 0.2) and a new one of (0.15, 0.2) give (0.05, 0). On start both payloads are the same,
// so the delta is (0, 0).
NormalizedPoint? delta=payload.Delta is {} nextDelta?new NormalizedPoint(nextDelta.X-(active.Payload.Delta?.X??0),nextDelta.Y-(active.Payload.Delta?.Y??0)):null;
// StillCurrent is also handed to the handler as IsAuthorized, so the handler can recheck it after
// its own awaits; it compares against this call's revision.
bool StillCurrent(){lock(_sync){if(_active?.Payload.GestureId!=payload.GestureId)return false;}return authorized()&&registry.Revision==revision&&(active!.Area.CanInteract?.Invoke(payload.Point)??true);}
ActionResult result;
try{result=StillCurrent()?await active.Area.Handler(new TouchInvocation(payload.Phase,payload.Kind,payload.Point,delta,StillCurrent)).ConfigureAwait(false):new ActionResult.Rejected("gesture_invalidated");}catch(Exception exception){result=new ActionResult.Rejected(exception.Message);}
// A successful "end" clears the slot without a cancel notification, while any non-success result
// cancels and notifies.
if(payload.Phase=="end"&&result is ActionResult.Succeeded) lock(_sync) _active=null;else if(result is not ActionResult.Succeeded) Cancel();return result;}
public void Check(){Active? active;long last;lock(_sync){active=_active;last=_lastUpdate;}if(active is not null&&(_clock.ElapsedMilliseconds-last>=2000||!active.Authorized()||active.Revision!=registry.Revision)) Cancel();}
public void Cancel(){Active? active;lock(_sync){active=_active;_active=null;}if(active is not null) NotifyCancel(active);}
/// <summary>
/// Runs without being awaited by Cancel, and any exception from the handler is discarded.
/// </summary>
static async Task NotifyCancel(Active current){try{await current.Area.Handler(new TouchInvocation("cancel",current.Payload.Kind,current.Payload.Point,null,()=>true)).ConfigureAwait(false);}catch{}}
public void Dispose(){Cancel();_watchdog?.Dispose();}
sealed record Active(GesturePayload Payload,TouchAreaDefinition Area,int Revision,Func<bool> Authorized);}
