/*
 * Drives one client-side NAT traversal attempt on a caller-owned, already-running LiteNetLib
 * manager. It sends introduction requests to the mediator, then opens a direct connection to the
 * introduced host, and ends in exactly one terminal outcome. The caller calls Poll from one
 * thread. Poll pumps the manager's and NAT module's queued events, which is when the subscribed
 * handlers run, and then checks cancellation, manager shutdown, attempt expiry and the punch or
 * direct-connect deadlines. State moves from Punching to Connecting when a matching introduction
 * arrives, and every terminal path goes through Complete, which records the outcome once under a
 * lock, drops the event subscriptions and raises Completed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;
using LiteNetLib;

namespace DradeFen.Rendezvous.Client
{
    /// <summary>
    /// Client half of an already-started LiteNetLib manager. It connects only to an authenticated Rendezvous endpoint.
    /// </summary>
    public sealed class RendezvousClientCoordinator : IDisposable
    {
        private readonly NetManager _manager;
        private readonly RendezvousNetListener _networkEvents;
        private readonly EventBasedNatPunchListener _punchEvents;
        private readonly IPEndPoint _mediator;
        private readonly CreateJoinAttemptResponse _attempt;
        private readonly IRendezvousCoordinatorClock _clock;
        private readonly RendezvousCoordinatorOptions _options;
        private readonly RendezvousPunchRetrySchedule _retry;
        private readonly TimeSpan _startedAt;
        private readonly TimeSpan _attemptDeadline;
        private readonly TimeSpan _punchDeadline;
        private readonly NetworkEndpoint _dedicatedFallback;
        /// <summary>
        /// Guards the single write of _outcome and the unsubscription, so completions racing from
        /// Poll, a handler or Dispose on another thread cannot produce two outcomes or two
        /// Completed events.
        /// </summary>
        private readonly object _completionGate = new object();
        /// <summary>
        /// Set only once Connect returns an outgoing peer; the connect and disconnect handlers
        /// compare against this exact instance, so other peers on the shared manager are ignored.
        /// </summary>
        private NetPeer _connectingPeer;
        private IPEndPoint _directEndpoint;
        /// <summary>
        /// Monotonic elapsed time by which the direct connection must succeed; null until an
        /// accepted introduction moves the state to Connecting.
        /// </summary>
        private TimeSpan? _directDeadline;
        private RendezvousConnectionOutcome _outcome;
        private bool _cancelRequested;
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can claim it; it holds 1 while a Poll
        /// is running.
        /// </summary>
        private int _polling;
        private bool _subscriptionsReleased;
        /// <summary>
        /// An int so Interlocked.Exchange lets only the first Dispose proceed.
        /// </summary>
        private int _disposed;

        /// <summary>Initializes a validated client coordinator. The manager must already be started.</summary>
        public RendezvousClientCoordinator(
            NetManager manager,
            RendezvousNetListener networkEvents,
            IPEndPoint mediator,
            CreateJoinAttemptResponse attempt,
            RendezvousCoordinatorOptions? options = null) : this(manager, networkEvents, mediator, attempt, options, new SystemRendezvousCoordinatorClock())
        {
        }

        /// <summary>
        /// Every input is checked before any event is subscribed, so a constructor that throws
        /// leaves no handler attached to the shared listener.
        /// </summary>
        internal RendezvousClientCoordinator(
            NetManager manager,
            RendezvousNetListener networkEvents,
            IPEndPoint mediator,
            CreateJoinAttemptResponse attempt,
            RendezvousCoordinatorOptions? options,
            IRendezvousCoordinatorClock clock)
        {
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
            _networkEvents = networkEvents ?? throw new ArgumentNullException(nameof(networkEvents));
            _punchEvents = _networkEvents.PunchEvents;
            _mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            _attempt = attempt ?? throw new ArgumentNullException(nameof(attempt));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // Options are validated into a private copy, so later changes to the caller's instance
            // do not affect this attempt.
            _options = (options ?? new RendezvousCoordinatorOptions()).CopyAndValidate();
            _retry = new RendezvousPunchRetrySchedule(_options, _clock);
            RendezvousManagerGuard.Validate(_manager, _networkEvents);
            // Wall-clock now is read once: it rejects an already-expired attempt and converts
            // ExpiresAt into a monotonic deadline below.
            var now = _clock.UtcNow;
            // An invalid mediator port, an empty identifier, a malformed capability or ticket
            // digest, or a past expiry rejects the attempt with one generic message that includes
            // none of the values.
            if (_mediator.Port is < 1 or > ushort.MaxValue ||
                _attempt.AttemptId.Value == Guid.Empty ||
                _attempt.MediationHandle.Value == Guid.Empty ||
                !ContractValidation.IsCapabilityValid(_attempt.ClientPunchCapability) ||
                !ContractValidation.IsConnectionTicketValid(_attempt.ConnectionTicketDigest) ||
                _attempt.ExpiresAt <= now)
            {
                throw new ArgumentException("The client traversal inputs are invalid.");
            }

            _startedAt = _clock.Elapsed;
            // Converts the remaining wall-clock lifetime onto the monotonic clock. Example: with
            // elapsed 2 s at construction and ExpiresAt 15 s from now, the attempt deadline is
            // elapsed 17 s.
            _attemptDeadline = _startedAt + (_attempt.ExpiresAt - now);
            // The punch phase ends at whichever comes first. Continuing the example with the
            // default 10 s PunchTimeout, this is Min(17 s, 12 s) = 12 s.
            _punchDeadline = Min(_attemptDeadline, _startedAt + _options.PunchTimeout);
            // An override replaces the service-provided fallback; ShouldOfferFallback decides
            // which outcomes carry this copy.
            _dedicatedFallback = RendezvousEndpoint.Copy(_options.DedicatedFallbackOverride ?? _attempt.DedicatedFallback);
            // These four subscriptions are removed by ReleaseSubscriptions, which both Complete
            // and Dispose reach.
            _networkEvents.RendezvousPeerConnected += OnPeerConnected;
            _networkEvents.RendezvousPeerDisconnected += OnPeerDisconnected;
            _networkEvents.RendezvousNetworkError += OnNetworkError;
            _punchEvents.NatIntroductionSuccess += OnNatIntroductionSuccess;
        }

        /// <summary>Raised exactly once when a send-first direct connection succeeds or terminal failure occurs.</summary>
        public event EventHandler<RendezvousConnectionCompletedEventArgs>? Completed;

        /// <summary>Accepted joining peer after success.</summary>
        public NetPeer? ConnectedPeer { get; private set; }
        /// <summary>Current phase-scoped completion outcome or <see langword="null"/> before completion.</summary>
        public RendezvousConnectionOutcome? Outcome => Volatile.Read(ref _outcome);
        /// <summary>Whether the attempt has completed.</summary>
        public bool IsCompleted => Outcome != null;
        /// <summary>The current state.</summary>
        public RendezvousConnectionState State { get; private set; } = RendezvousConnectionState.Punching;

        /// <summary>Requests cancellation. Call <see cref="CancelAsync"/> to tell Rendezvous.</summary>
        public void Cancel() => Volatile.Write(ref _cancelRequested, true);

        /// <summary>Cancels locally and instructs Rendezvous.</summary>
        public async Task<RendezvousClientResult<bool>> CancelAsync(
            IRendezvousJoinClient joinClient,
            CancellationToken cancellationToken = default)
        {
            if (joinClient == null) throw new ArgumentNullException(nameof(joinClient));
            ThrowIfDisposed();
            // The local flag is set before the service call, so the next Poll completes as
            // Cancelled even if the remote cancellation fails or is still pending.
            Cancel();
            return await joinClient.CancelAsync(_attempt, cancellationToken).ConfigureAwait(false);
        }


        /// <summary>Reports this completed client outcome to Rendezvous without exposing credentials to callers of the wrapper.</summary>
        public Task<RendezvousClientResult<ReportConnectionOutcomeResponse>> ReportOutcomeAsync(
            IRendezvousJoinClient joinClient,
            CancellationToken cancellationToken = default)
        {
            if (joinClient == null) throw new ArgumentNullException(nameof(joinClient));
            ThrowIfDisposed();
            if (Outcome == null)
            {
                throw new InvalidOperationException("The connection attempt has not completed.");
            }
            // _outcome is written only once, so the value checked above is the one reported.
            return joinClient.ReportOutcomeAsync(_attempt, Outcome, cancellationToken);
        }

        /// <summary>Advances all LiteNetLib work for exactly one Unity-thread tick.</summary>
        public void Poll()
        {
            ThrowIfDisposed();
            if (IsCompleted) return;
            // Handlers run inside PollEvents, so a handler calling Poll again, or a second thread,
            // trips this guard. The finally block clears the flag even when a LiteNetLib call or
            // completion throws.
            if (Interlocked.Exchange(ref _polling, 1) != 0)
            {
                throw new InvalidOperationException("The Rendezvous coordinator cannot be polled concurrently or recursively.");
            }

            try
            {
                // Checked before pumping, so a pending cancellation wins over any queued traffic;
                // the reported phase comes from the state at that moment.
                if (Volatile.Read(ref _cancelRequested))
                {
                    DisconnectPendingPeer();
                    Complete(RendezvousConnectionState.Cancelled, ConnectionOutcomeKind.Cancelled, RendezvousConnectionOutcomeSource.Caller, RendezvousConnectionFailureCategory.Lifecycle, CurrentPhase());
                    return;
                }
                // A stopped manager is checked before PollEvents is called on it.
                if (!_manager.IsRunning)
                {
                    CompleteManagerStopped();
                    return;
                }
                // With synchronized dispatch, the connect, disconnect, error and introduction
                // handlers run during these two calls and may already complete the attempt.
                _manager.PollEvents();
                _manager.NatPunchModule.PollEvents();
                if (IsCompleted) return;

                var now = _clock.UtcNow;
                var elapsed = _clock.Elapsed;
                // Checked again because a handler may have called Cancel, or the manager may have
                // stopped, while events were processed.
                if (Volatile.Read(ref _cancelRequested))
                {
                    DisconnectPendingPeer();
                    Complete(RendezvousConnectionState.Cancelled, ConnectionOutcomeKind.Cancelled, RendezvousConnectionOutcomeSource.Caller, RendezvousConnectionFailureCategory.Lifecycle, CurrentPhase());
                    return;
                }
                if (!_manager.IsRunning)
                {
                    CompleteManagerStopped();
                    return;
                }
                // Either clock reaching the expiry ends the attempt. It is reported as an
                // authorization expiry from the service rather than a traversal timeout.
                if (now >= _attempt.ExpiresAt || elapsed >= _attemptDeadline)
                {
                    DisconnectPendingPeer();
                    Complete(RendezvousConnectionState.TimedOut, ConnectionOutcomeKind.AuthorizationExpired, RendezvousConnectionOutcomeSource.RendezvousService, RendezvousConnectionFailureCategory.Authorization, RendezvousConnectionPhase.Authorization);
                    return;
                }

                if (State == RendezvousConnectionState.Punching)
                {
                    // Punching times out at the punch deadline, or once the last allowed request
                    // has been sent and its retry delay has passed with no introduction. With
                    // defaults, the fifth request schedules its follow-up 1.6 to 2 s later, and
                    // reaching that time ends the attempt as PunchTimeout.
                    if (elapsed >= _punchDeadline || (_retry.IsExhausted && _retry.IsDue(elapsed)))
                    {
                        Complete(RendezvousConnectionState.TimedOut, ConnectionOutcomeKind.PunchTimeout, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.NatTraversal, RendezvousConnectionPhase.NatTraversal);
                    }
                    else if (_retry.IsDue(elapsed))
                    {
                        // The schedule starts due at zero, so the first request goes out on the
                        // first Poll. Each token carries the client role, the mediation handle and
                        // the client capability.
                        _manager.NatPunchModule.SendNatIntroduceRequest(
                            _mediator,
                            NatPunchRequestTokenCodec.Encode(NatPunchPeerRole.Client, _attempt.MediationHandle, _attempt.ClientPunchCapability));
                        _retry.RecordRequest();
                    }
                }
                else if (State == RendezvousConnectionState.Connecting && _directDeadline is { } deadline && deadline <= elapsed)
                {
                    DisconnectPendingPeer();
                    Complete(RendezvousConnectionState.TimedOut, ConnectionOutcomeKind.DirectTimeout, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.DirectConnection, RendezvousConnectionPhase.DirectConnection);
                }
            }
            finally
            {
                Volatile.Write(ref _polling, 0);
            }
        }

        /// <summary>Disposes subscriptions only. It never starts, stops, polls, or owns LiteNetLib resources.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (!IsCompleted)
            {
                Complete(
                    RendezvousConnectionState.Disposed,
                    ConnectionOutcomeKind.Disposed,
                    RendezvousConnectionOutcomeSource.Lifecycle,
                    RendezvousConnectionFailureCategory.Lifecycle,
                    CurrentPhase());
            }
            ReleaseSubscriptions();
        }

        /// <summary>Returns a non-secret diagnostic string.</summary>
        public override string ToString() => $"[RendezvousClientCoordinator {_attempt.AttemptId}; credentials redacted]";

        /// <summary>
        /// Accepts an introduction only while Punching, and only if the token decodes, names this
        /// attempt and carries a ticket matching the stored digest. Anything else is dropped and
        /// the punch loop keeps running.
        /// </summary>
        private void OnNatIntroductionSuccess(IPEndPoint target, NatAddressType addressType, string encodedIntroduction)
        {
            if (State != RendezvousConnectionState.Punching ||
                !NatIntroductionTokenCodec.TryDecode(encodedIntroduction, out var introduction) ||
                introduction == null ||
                introduction.AttemptId != _attempt.AttemptId ||
                !NatIntroductionTokenCodec.MatchesDigest(introduction.ConnectionTicket, _attempt.ConnectionTicketDigest))
            {
                return;
            }
            // The decoded ticket, not the digest, travels in the connection request together with
            // the attempt id.
            var request = DirectConnectionRequestCodec.Encode(introduction.AttemptId, introduction.ConnectionTicket);
            _directEndpoint = target;
            _connectingPeer = _manager.Connect(target, request);
            // A null peer, or one not in the Outgoing state, means no connection is under way, so
            // the attempt ends as SendFailed instead of waiting for the direct deadline.
            if (_connectingPeer == null || _connectingPeer.ConnectionState != ConnectionState.Outgoing)
            {
                _connectingPeer = null;
                Complete(RendezvousConnectionState.Rejected, ConnectionOutcomeKind.SendFailed, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.DirectConnection, RendezvousConnectionPhase.DirectConnection);
                return;
            }
            // From here no more punch requests are sent. The direct deadline is capped by the
            // attempt deadline: at elapsed 4 s with a 5 s timeout and a 17 s attempt deadline, it
            // is 9 s.
            State = RendezvousConnectionState.Connecting;
            _directDeadline = Min(_attemptDeadline, _clock.Elapsed + _options.DirectConnectTimeout);
        }

        private void OnPeerConnected(NetPeer peer)
        {
            // Only the peer created by Connect counts; this peer becomes ConnectedPeer and the
            // outcome's peer.
            if (State != RendezvousConnectionState.Connecting || !ReferenceEquals(peer, _connectingPeer)) return;
            Complete(RendezvousConnectionState.Connected, ConnectionOutcomeKind.Connected, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.None, RendezvousConnectionPhase.Complete, peer);
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            if (State != RendezvousConnectionState.Connecting || !ReferenceEquals(peer, _connectingPeer)) return;
            // Timeout becomes DirectTimeout, ConnectionFailed becomes SendFailed, and any other
            // reason is treated as a rejection by the remote host.
            var kind = disconnectInfo.Reason switch
            {
                DisconnectReason.Timeout => ConnectionOutcomeKind.DirectTimeout,
                DisconnectReason.ConnectionFailed => ConnectionOutcomeKind.SendFailed,
                _ => ConnectionOutcomeKind.ConnectionRejected
            };
            // Only DirectTimeout ends in the TimedOut state; SendFailed and ConnectionRejected
            // both end as Rejected.
            Complete(
                kind == ConnectionOutcomeKind.DirectTimeout ? RendezvousConnectionState.TimedOut : RendezvousConnectionState.Rejected,
                kind,
                kind == ConnectionOutcomeKind.ConnectionRejected ? RendezvousConnectionOutcomeSource.RemoteHost : RendezvousConnectionOutcomeSource.LocalTraversal,
                RendezvousConnectionFailureCategory.DirectConnection,
                RendezvousConnectionPhase.DirectConnection);
        }

        private void OnNetworkError(IPEndPoint endpoint, SocketError socketError)
        {
            // Socket errors matter only from the endpoint that fits the current phase: the
            // mediator while punching, or the introduced host while connecting.
            if (State == RendezvousConnectionState.Punching && endpoint.Equals(_mediator))
            {
                Complete(RendezvousConnectionState.Rejected, ConnectionOutcomeKind.CoordinatorRejected, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.Mediation, RendezvousConnectionPhase.Mediation);
            }
            else if (State == RendezvousConnectionState.Connecting && endpoint.Equals(_directEndpoint))
            {
                DisconnectPendingPeer();
                Complete(RendezvousConnectionState.Rejected, ConnectionOutcomeKind.SendFailed, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.DirectConnection, RendezvousConnectionPhase.DirectConnection);
            }
        }

        private void DisconnectPendingPeer()
        {
            // Acts only while Connecting, so every caller runs it before Complete changes State.
            if (_connectingPeer != null && State == RendezvousConnectionState.Connecting) _connectingPeer.Disconnect();
        }

        private void Complete(
            RendezvousConnectionState terminalState,
            ConnectionOutcomeKind kind,
            RendezvousConnectionOutcomeSource source,
            RendezvousConnectionFailureCategory category,
            RendezvousConnectionPhase phase,
            NetPeer? peer = null)
        {
            // The args are built inside the lock, but the event is raised after it, so subscriber
            // code never runs while holding _completionGate.
            RendezvousConnectionCompletedEventArgs args;
            lock (_completionGate)
            {
                // The first completion wins, and later calls from any path return without changing
                // anything.
                if (_outcome != null) return;
                var outcome = RendezvousConnectionOutcome.Create(
                    kind,
                    source,
                    category,
                    phase,
                    _clock.Elapsed - _startedAt,
                    ShouldOfferFallback(kind) ? _dedicatedFallback : null,
                    peer);
                State = terminalState;
                if (kind == ConnectionOutcomeKind.Connected) ConnectedPeer = peer;
                // Written last, after State and ConnectedPeer, because Outcome and IsCompleted
                // read this field to decide that the attempt is finished.
                Volatile.Write(ref _outcome, outcome);
                // ReleaseSubscriptions takes the same monitor, which this thread already holds, so
                // the nested lock does not block.
                ReleaseSubscriptions();
                args = new RendezvousConnectionCompletedEventArgs(terminalState, outcome);
            }
            Completed?.Invoke(this, args);
        }

        private void ReleaseSubscriptions()
        {
            lock (_completionGate)
            {
                // Idempotent, so the call from Dispose after Complete does nothing more.
                if (_subscriptionsReleased) return;
                _networkEvents.RendezvousPeerConnected -= OnPeerConnected;
                _networkEvents.RendezvousPeerDisconnected -= OnPeerDisconnected;
                _networkEvents.RendezvousNetworkError -= OnNetworkError;
                _punchEvents.NatIntroductionSuccess -= OnNatIntroductionSuccess;
                _subscriptionsReleased = true;
            }
        }

        private void CompleteManagerStopped()
        {
            Complete(
                RendezvousConnectionState.ManagerStopped,
                ConnectionOutcomeKind.ManagerStopped,
                RendezvousConnectionOutcomeSource.Lifecycle,
                RendezvousConnectionFailureCategory.Lifecycle,
                CurrentPhase());
        }

        /// <summary>
        /// Supplies the phase for cancellation, manager shutdown and disposal; a state that is
        /// already terminal maps to Complete.
        /// </summary>
        private RendezvousConnectionPhase CurrentPhase() => State switch
        {
            RendezvousConnectionState.Punching => RendezvousConnectionPhase.NatTraversal,
            RendezvousConnectionState.Connecting => RendezvousConnectionPhase.DirectConnection,
            _ => RendezvousConnectionPhase.Complete
        };

        /// <summary>
        /// Failures and timeouts carry the dedicated fallback; success, caller cancellation and
        /// disposal do not.
        /// </summary>
        private static bool ShouldOfferFallback(ConnectionOutcomeKind kind) => kind is not (
            ConnectionOutcomeKind.Connected or
            ConnectionOutcomeKind.Cancelled or
            ConnectionOutcomeKind.Disposed);
        private static TimeSpan Min(TimeSpan left, TimeSpan right) => left <= right ? left : right;
        private void ThrowIfDisposed()
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(RendezvousClientCoordinator));
            }
        }
    }

    /// <summary>Immutable one-shot completion event.</summary>
    public sealed class RendezvousConnectionCompletedEventArgs : EventArgs
    {
        /// <summary>Creates event data with a typed outcome for a terminal connection state.</summary>
        [Obsolete("Completion events now expose a typed Outcome. Construct these arguments only for legacy test doubles.")]
        public RendezvousConnectionCompletedEventArgs(RendezvousConnectionState state, NetPeer? peer)
            : this(state, RendezvousCompletionInvariant.FromLegacy(state, peer))
        {
        }

        /// <summary>Creates event data from the library's validated coordinator outcome.</summary>
        internal RendezvousConnectionCompletedEventArgs(
            RendezvousConnectionState state,
            RendezvousConnectionOutcome outcome)
        {
            // Both constructors reach this check, including the legacy one through FromLegacy.
            RendezvousCompletionInvariant.Validate(state, outcome);
            State = state;
            Outcome = outcome;
        }

        /// <summary>Completed state.</summary>
        public RendezvousConnectionState State { get; }
        /// <summary>Typed outcome with connected-peer ownership.</summary>
        public RendezvousConnectionOutcome Outcome { get; }
        /// <summary>Connected peer projection or <see langword="null"/>.</summary>
        public NetPeer? Peer => Outcome.Peer;
    }

    /// <summary>
    /// Shared by both completion event-args types. It turns a legacy state-plus-peer pair into a
    /// typed outcome and checks that a state agrees with its outcome.
    /// </summary>
    internal static class RendezvousCompletionInvariant
    {
        internal static RendezvousConnectionOutcome FromLegacy(
            RendezvousConnectionState state,
            NetPeer? peer)
        {
            // Legacy outcomes have zero duration and fixed details. TimedOut always maps to
            // DirectTimeout, and Rejected always maps to a remote authorization rejection.
            switch (state)
            {
                // This guarded case must come before the bare Connected case below, which catches
                // a missing peer.
                case RendezvousConnectionState.Connected when peer is not null:
                    return RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.Connected, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.None, RendezvousConnectionPhase.Complete, TimeSpan.Zero, peer: peer);
                case RendezvousConnectionState.Cancelled:
                    return RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.Cancelled, RendezvousConnectionOutcomeSource.Caller, RendezvousConnectionFailureCategory.Lifecycle, RendezvousConnectionPhase.Complete, TimeSpan.Zero);
                case RendezvousConnectionState.TimedOut:
                    return RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.DirectTimeout, RendezvousConnectionOutcomeSource.LocalTraversal, RendezvousConnectionFailureCategory.DirectConnection, RendezvousConnectionPhase.DirectConnection, TimeSpan.Zero);
                case RendezvousConnectionState.Rejected:
                    return RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.ConnectionRejected, RendezvousConnectionOutcomeSource.RemoteHost, RendezvousConnectionFailureCategory.Authorization, RendezvousConnectionPhase.Authorization, TimeSpan.Zero);
                case RendezvousConnectionState.ManagerStopped:
                    return RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.ManagerStopped, RendezvousConnectionOutcomeSource.Lifecycle, RendezvousConnectionFailureCategory.Lifecycle, RendezvousConnectionPhase.Complete, TimeSpan.Zero);
                case RendezvousConnectionState.Disposed:
                    return RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.Disposed, RendezvousConnectionOutcomeSource.Lifecycle, RendezvousConnectionFailureCategory.Lifecycle, RendezvousConnectionPhase.Complete, TimeSpan.Zero);
                case RendezvousConnectionState.Connected:
                    throw new ArgumentNullException(nameof(peer), "A connected completion requires a peer.");
                // Punching, Connecting and any other non-terminal state cannot describe a
                // completion.
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, "A completion event requires a terminal connection state.");
            }
        }

        internal static void Validate(
            RendezvousConnectionState state,
            RendezvousConnectionOutcome outcome)
        {
            if (outcome is null) throw new ArgumentNullException(nameof(outcome));
            // Connected must pair with a successful outcome, and every other state with an
            // unsuccessful one.
            if ((state == RendezvousConnectionState.Connected) != outcome.IsSuccess)
            {
                throw new ArgumentException("The connection state and typed outcome contradict each other.", nameof(outcome));
            }
        }
    }
}
