/*
 * Runs the device side of a shared session. Start subscribes to transport and registry events, and
 * incoming wire messages are decoded and then checked by the command validator under one shared
 * lock. Accepted messages become callbacks (laser pointer, control requests, quality changes,
 * session end) or registry invocations, whose outcome goes back as an ack. Every outgoing payload
 * passes through Send, which numbers it on its own reliable or lossy counter and stamps the
 * current registry revision. Control consent is a timed lease that revokes itself unless a newer
 * grant or a revocation replaced it first.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalleLio.Client.Protocol;

namespace CalleLio.Client
{
    public sealed class DeviceAgent : IDisposable
    {
        private readonly DeviceAgentOptions _options;
        /// <summary>
        /// Reliable and lossy streams are numbered separately. Each counter is pre-incremented
        /// under _sync, so the first message on each stream carries 1.
        /// </summary>
        private long _reliableSequence;
        private long _lossySequence;
        /// <summary>
        /// Set on grant and cleared on revoke. The validator receives it through Context to judge
        /// who may send controlling commands.
        /// </summary>
        private string? _controllerIdentity;
        /// <summary>
        /// Holds the timer of the latest pointer move only. Each new move cancels the previous
        /// timer before replacing it.
        /// </summary>
        private CancellationTokenSource? _laserHide;
        /// <summary>
        /// The current lease. ExpireControlAsync compares its own lease to this field by reference
        /// to learn whether a newer grant or a revocation superseded it.
        /// </summary>
        private CancellationTokenSource? _controlLease;
        /// <summary>
        /// Volatile so background tasks (laser hide, late-joiner broadcasts, acks) see Dispose
        /// without taking _sync.
        /// </summary>
        private volatile bool _stopped;
        private readonly CommandValidator _validator = new();
        /// <summary>
        /// Guards the counters, the lease swap, and all validation and message handling. Monitor
        /// locks are reentrant, so Send and SetControlRevoked can take it again while HandleMessage
        /// or ExpireControlAsync already holds it.
        /// </summary>
        private readonly object _sync = new();
        private ConsentLevel _consent = ConsentLevel.View;
        /// <summary>
        /// Encoded form of the last snapshot sent. MaybeBroadcastLayout compares against it to skip
        /// layouts the peer already has.
        /// </summary>
        private string _lastLayoutFingerprint = "";

        public DeviceAgent(DeviceAgentOptions options)
        {
            _options = options;
        }

        public ConsentLevel Consent => _consent;
        public string? ControllerIdentity => _controllerIdentity;
        public bool ControlPreauthorized { get; private set; }

        /// <summary>
        /// Handlers are attached before the first broadcast, so data arriving right after the
        /// initial layout is not missed.
        /// </summary>
        public void Start()
        {
            _options.Transport.DataReceived += HandleData;
            _options.Transport.ParticipantConnected += HandleParticipantConnected;
            _options.Transport.Disconnected += HandleDisconnected;
            _options.Registry.Changed += MaybeBroadcastLayout;
            BroadcastLayout();
        }

        public void Dispose()
        {
            // A second call would cancel the control lease that the first one disposed.
            if (_stopped) return;
            _stopped = true;
            _options.Transport.DataReceived -= HandleData;
            _options.Transport.ParticipantConnected -= HandleParticipantConnected;
            _options.Transport.Disconnected -= HandleDisconnected;
            _options.Registry.Changed -= MaybeBroadcastLayout;
            _laserHide?.Cancel();
            _controlLease?.Cancel();
            _controlLease?.Dispose();
        }

        /// <summary>
        /// Creates the lease before taking the lock. A grant made while another is active cancels
        /// the old lease, so the old expiry task stops on OperationCanceledException and only the
        /// newest timer can revoke.
        /// </summary>
        public void SetControlGranted(string agentIdentity)
        {
            var lease = new CancellationTokenSource();
            // The lease swap is under the same lock as the expiry check, so a timer that fires
            // meanwhile either revokes before it or finds the new lease.
            lock (_sync)
            {
                _controlLease?.Cancel();
                _controlLease?.Dispose();
                _controlLease = lease;
                _consent = ConsentLevel.Control;
                _controllerIdentity = agentIdentity;
            }
            // The announcement and the callback run after the lock is released. They report
            // Control even if a timer revoked it in between.
            Send(new ControlGrantedPayload(agentIdentity));
            _options.Callbacks.OnConsentChanged?.Invoke(ConsentLevel.Control, agentIdentity);
            // Fire-and-forget: the task ends either through cancellation or by revoking control
            // once the lease runs out.
            _ = ExpireControlAsync(lease);
        }

        /// <summary>
        /// ControlRevoked goes on the wire only if someone held control. Revoking with no
        /// controller just notifies locally with View. ExpireControlAsync calls this while it holds
        /// _sync.
        /// </summary>
        public void SetControlRevoked()
        {
            _controlLease?.Cancel();
            _controlLease?.Dispose();
            _controlLease = null;
            var previousController = _controllerIdentity;
            _consent = ConsentLevel.View;
            _controllerIdentity = null;
            if (previousController is not null) Send(new ControlRevokedPayload(previousController));
            _options.Callbacks.OnConsentChanged?.Invoke(ConsentLevel.View, null);
        }

        /// <summary>
        /// Example with a 30 s lease: a grant to A at t0 and to B at t5 cancels A's delay at t5,
        /// and B loses control at t35.
        /// </summary>
        private async Task ExpireControlAsync(CancellationTokenSource lease)
        {
            try
            {
                await Task.Delay(_options.ControlLeaseDuration, lease.Token).ConfigureAwait(false);
                // The check runs under _sync because a grant may swap the lease between the delay
                // ending and this line. A stale lease then does nothing.
                lock (_sync) if (ReferenceEquals(_controlLease, lease) && !_stopped) SetControlRevoked();
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void SetControlPreauthorized(bool value)
        {
            ControlPreauthorized = value;
            AdvertiseConsentState();
        }

        /// <summary>
        /// Reports only the preauthorization flag. Current consent and the controller are announced
        /// by the grant and revoke payloads.
        /// </summary>
        public void AdvertiseConsentState() => Send(new ConsentStatePayload(ControlPreauthorized));

        public void ReportQuality(QualityStatePayload state) => Send(state);

        public void AnnounceEnd(string reason)
        {
            // Marks the device as the side ending the session, with the caller's reason.
            Send(new SessionEndPayload("device", reason));
        }

        /// <summary>
        /// Drops everything after Dispose. The sequence number and the revision are read under one
        /// lock so each message pairs them consistently.
        /// </summary>
        private void Send(WirePayload payload)
        {
            if (_stopped) return;
            long sequence;
            int revision;
            lock (_sync)
            {
                // Example: two reliable sends, then one lossy send, yield reliable 1 and 2 and
                // lossy 1.
                sequence = payload.Reliable ? ++_reliableSequence : ++_lossySequence;
                revision = _options.Registry.Revision;
            }
            var message = WireCodec.BuildMessage(payload, _options.SessionId, sequence, null, revision);
            // Publishing is not awaited. The OnlyOnFaulted continuation observes a failed publish,
            // so its exception is dropped rather than left unobserved.
            _ = _options.Transport
                .PublishDataAsync(WireCodec.Encode(message), payload.Reliable, payload.Type)
                .ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Sends unconditionally and records the fingerprint first, so later comparisons are made
        /// against what was actually sent.
        /// </summary>
        private void BroadcastLayout()
        {
            var snapshot = _options.Registry.Snapshot();
            _lastLayoutFingerprint = Fingerprint(snapshot);
            Send(snapshot);
        }

        private void MaybeBroadcastLayout()
        {
            // Skip when a command batch changed nothing observable: the wire
            // snapshot (revision + labels/roles/enabled/bounds) is unchanged.
            var snapshot = _options.Registry.Snapshot();
            var fingerprint = Fingerprint(snapshot);
            if (fingerprint != _lastLayoutFingerprint)
            {
                _lastLayoutFingerprint = fingerprint;
                Send(snapshot);
            }
        }

        private static string Fingerprint(LayoutDeltaPayload snapshot)
        {
            // Fixed session id, command id, zero sequence and epoch timestamp make the encoding
            // depend only on the snapshot, so equal layouts give equal strings.
            var message = WireCodec.BuildMessage(snapshot, "fp", 0, null, null, DateTimeOffset.UnixEpoch);
            // BuildMessage receives no command id, so the envelope's CommandId is overwritten with
            // a fixed value before encoding.
            return Encoding.UTF8.GetString(
                WireCodec.Encode(message with { Envelope = message.Envelope with { CommandId = "fp" } }));
        }

        /// <summary>
        /// Each connection schedules one broadcast per configured delay. For example, delays of 0.5
        /// s and 2 s send two snapshots. Disposing does not cancel these tasks, but each checks
        /// _stopped before sending.
        /// </summary>
        private void HandleParticipantConnected()
        {
            // A rejoining controller starts a fresh stream: reset sequence
            // floors so its commands are accepted.
            lock (_sync) _validator.ResetSequenceFloors();
            foreach (var delay in _options.LateJoinerDelays)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                    if (!_stopped) BroadcastLayout();
                });
            }
        }

        private void HandleDisconnected()
        {
            // Guards against a disconnect event that races with Dispose.
            if (_stopped) return;
            _options.Callbacks.OnEnded?.Invoke("room_disconnected");
        }

        /// <summary>
        /// Captures the consent state at validation time. It is always called from HandleMessage,
        /// which holds _sync.
        /// </summary>
        private ValidationContext Context(string sender) => new(
            _options.SessionId,
            sender,
            _consent,
            _controllerIdentity,
            _options.Registry.Revision);

        /// <summary>
        /// Undecodable data is dropped without an ack. Decoding runs outside the lock and handling
        /// inside it, so messages from different threads are validated one at a time and the
        /// sequence checks see them in order.
        /// </summary>
        private void HandleData(byte[] data, string sender)
        {
            var message = WireCodec.Decode(data);
            if (message is null) return;
            lock (_sync)
            {
                HandleMessage(message, sender);
            }
        }

        private void HandleMessage(WireMessage message, string sender)
        {
            // Payload types not matched below are ignored without validation.
            switch (message.Payload)
            {
                case PointerMovePayload move:
                    if (!_validator.Validate(message, Context(sender)).Ok) return;
                    _options.Callbacks.OnLaser?.Invoke(new NormalizedPoint(move.X, move.Y));
                    // Each move restarts the hide timer. With a 1 s delay and moves every 100 ms
                    // the laser stays visible, and 1 s after the last move OnLaser gets null.
                    _laserHide?.Cancel();
                    var cts = new CancellationTokenSource();
                    _laserHide = cts;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(_options.LaserHideDelay, cts.Token).ConfigureAwait(false);
                            // The hide callback runs on the thread pool, outside _sync.
                            _options.Callbacks.OnLaser?.Invoke(null);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    });
                    break;
                case ControlRequestedPayload requested:
                    if (!_validator.Validate(message, Context(sender)).Ok) return;
                    // Answer with the consent panel, not a table refusal.
                    BroadcastLayout();
                    _options.Callbacks.OnControlRequested(requested);
                    break;
                case ActionInvokePayload invoke:
                {
                    // Silent failures get no reply. Other failures are acked with the validator's
                    // status and reason, without a target or elapsed time.
                    var gate = _validator.Validate(message, Context(sender));
                    if (!gate.Ok)
                    {
                        if (!gate.Silent)
                        {
                            Send(new ActionAckPayload(message.Envelope.CommandId, gate.AckStatus,
                                null, gate.Reason, null));
                        }

                        return;
                    }

                    // The hit test runs under the lock when the command arrives, so the target
                    // reflects the layout at that moment even if the registry changes before the
                    // task runs.
                    var targetId = _options.Registry.HitTest(invoke.NormalizedPoint);
                    var commandId = message.Envelope.CommandId;
                    var started = DateTimeOffset.UtcNow;
                    // Adapter may do I/O: keep the ack off the callback thread.
                    _ = Task.Run(async () =>
                    {
                        // An exception here ends the task before any ack is built.
                        ActionResult result = await _options.Registry
                            .InvokeAsync(targetId, new ActionInvocation(
                                invoke.Operation, invoke.StringValue, invoke.NormalizedPoint))
                            .ConfigureAwait(false);
                        // Elapsed time runs from receipt to completion in milliseconds, including
                        // time queued on the thread pool.
                        var elapsed = (DateTimeOffset.UtcNow - started).TotalMilliseconds;
                        ActionAckPayload ack = result switch
                        {
                            ActionResult.Succeeded => new ActionAckPayload(
                                commandId, AckStatus.Succeeded, targetId, null, elapsed),
                            ActionResult.Rejected rejected => new ActionAckPayload(
                                commandId, AckStatus.Rejected, targetId, rejected.Reason, elapsed),
                            ActionResult.NotAvailable missing => new ActionAckPayload(
                                commandId, AckStatus.NotAvailable, targetId, missing.Reason, elapsed),
                            _ => new ActionAckPayload(
                                commandId, AckStatus.Rejected, targetId, null, null),
                        };
                        Send(ack);
                    });
                    break;
                }
                case KeyInvokePayload key:
                {
                    var gate = _validator.Validate(message, Context(sender));
                    if (!gate.Ok)
                    {
                        if (!gate.Silent)
                        {
                            Send(new ActionAckPayload(message.Envelope.CommandId, gate.AckStatus,
                                null, gate.Reason, null));
                        }

                        return;
                    }

                    var chord = key.Chord;
                    var keyCommandId = message.Envelope.CommandId;
                    var keyStarted = DateTimeOffset.UtcNow;
                    // Chords run off the callback thread so an adapter that
                    // blocks cannot wedge the wire.
                    _ = Task.Run(async () =>
                    {
                        ActionResult result = await _options.Registry
                            .InvokeShortcutAsync(chord)
                            .ConfigureAwait(false);
                        var elapsed = (DateTimeOffset.UtcNow - keyStarted).TotalMilliseconds;
                        // The ack's target names the chord, for example "key:Ctrl+S", because a
                        // shortcut has no layout element.
                        var keyTarget = "key:" + chord;
                        ActionAckPayload ack = result switch
                        {
                            ActionResult.Succeeded => new ActionAckPayload(
                                keyCommandId, AckStatus.Succeeded, keyTarget, null, elapsed),
                            ActionResult.Rejected rejected => new ActionAckPayload(
                                keyCommandId, AckStatus.Rejected, keyTarget, rejected.Reason, elapsed),
                            ActionResult.NotAvailable missing => new ActionAckPayload(
                                keyCommandId, AckStatus.NotAvailable, keyTarget, missing.Reason, elapsed),
                            _ => new ActionAckPayload(
                                keyCommandId, AckStatus.Rejected, keyTarget, null, null),
                        };
                        Send(ack);
                    });
                    break;
                }
                case QualityRequestPayload quality:
                    if (!_validator.Validate(message, Context(sender)).Ok) return;
                    // An unknown profile is refused on the wire and nothing changes.
                    if (CaptureProfile.Find(quality.Profile) is null) Send(new QualityStatePayload(quality.Profile, 0, 0, 0, 0, "rejected"));
                    else _options.Callbacks.OnQualityRequested?.Invoke(quality.Profile);
                    break;
                case SessionEndPayload end:
                    if (!_validator.Validate(message, Context(sender)).Ok) return;
                    // A missing reason falls back to "agent_end".
                    _options.Callbacks.OnEnded?.Invoke(end.Reason ?? "agent_end");
                    break;
            }
        }
    }
}
