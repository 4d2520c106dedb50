/*
 * Turns join attempts listed by the rendezvous service into direct LiteNetLib connections on the
 * host side. RefreshJoinAttemptsAsync fetches attempts, possibly on another thread, and parks a
 * copied snapshot in one interlocked slot. Poll must be called repeatedly and never re-entered; it
 * applies that snapshot, pumps NAT punch and manager events, sends presence and punch introduction
 * requests, and fires due deadlines. An attempt moves from Punching to Connecting on a verified
 * NAT introduction, is accepted on a matching connection request, and ends in CompleteAttempt,
 * which removes it, revokes its ticket and records it as terminal. The dictionaries and queues are
 * unsynchronized; only the snapshot slot and the refreshing, polling and disposed flags use
 * interlocked or volatile access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;
using LiteNetLib;

namespace DradeFen.Rendezvous.Client;

/// <summary>
/// Coordinates a host listing through Rendezvous. The coordinator never exposes
/// the listing invite or host registration credentials in its public state. Join
/// snapshots and NAT introduction events pass through one serialized network poll.
/// </summary>
public sealed class RendezvousHostCoordinator : IDisposable
{
    /// <summary>
    /// Live attempts, each Punching or Connecting. Removing an entry here is what completes an
    /// attempt, so TryCompleteAttempt returns false for any later completion of the same id.
    /// </summary>
    private readonly Dictionary<JoinAttemptId, PendingHostAttempt> _attempts = new();
    /// <summary>
    /// Maps a peer accepted by AcceptAuthorizedRequest back to its attempt, so that connect and
    /// disconnect events finish the right attempt. TryCompleteAttempt removes the entry.
    /// </summary>
    private readonly Dictionary<NetPeer, JoinAttemptId> _acceptedPeers = new();
    /// <summary>
    /// Holds at most one connection request per attempt, received while that attempt was still
    /// Punching.
    /// </summary>
    private readonly Dictionary<JoinAttemptId, DeferredConnectionRequest> _deferredRequests = new();
    /// <summary>
    /// Completed or cancelled attempt ids with their invitation expiry. ApplySnapshots skips these
    /// ids, so a repeated snapshot cannot restart a finished attempt. Poll prunes an entry once its
    /// expiry has passed.
    /// </summary>
    private readonly Dictionary<JoinAttemptId, DateTimeOffset> _terminalAttempts = new();
    /// <summary>
    /// Round-robin order for retry checks. Ids of finished attempts are not removed here; Poll
    /// drops them when it dequeues them.
    /// </summary>
    private readonly Queue<JoinAttemptId> _attemptSchedule = new();
    /// <summary>
    /// Deadlines keyed by elapsed-clock ticks, earliest first. Deadlines with the same tick share a
    /// FIFO queue. Entries stay when their attempt completes, so ProcessDueDeadlines has to discard
    /// stale ones.
    /// </summary>
    private readonly SortedDictionary<long, Queue<HostAttemptDeadline>> _deadlines = new();
    /// <summary>
    /// Reused buffer for terminal ids to remove, because the dictionary cannot be changed while it
    /// is enumerated.
    /// </summary>
    private readonly List<JoinAttemptId> _cleanupScratch = new();
    private readonly NetManager _manager;
    private readonly RendezvousNetListener _networkEvents;
    private readonly EventBasedNatPunchListener _punchEvents;
    private readonly IPEndPoint _mediator;
    private readonly PublishedSession _session;
    private readonly IRendezvousJoinClient _joinClient;
    private readonly RendezvousCoordinatorOptions _options;
    private readonly IRendezvousCoordinatorClock _clock;
    private readonly ConnectionTicketValidator _tickets;
    /// <summary>
    /// Written by RefreshJoinAttemptsAsync and swapped to null by ApplySnapshots. A newer refresh
    /// overwrites a snapshot that has not been applied yet.
    /// </summary>
    private HostJoinAttempt[]? _latestSnapshot;
    /// <summary>
    /// Set to 1 while a refresh runs, through Interlocked.Exchange.
    /// </summary>
    private int _refreshing;
    /// <summary>
    /// Set to 1 while Poll runs, to reject concurrent or recursive calls.
    /// </summary>
    private int _polling;
    private bool _subscriptionsReleased;
    /// <summary>
    /// Set once to 1 by Dispose. Read with Volatile.Read from the refresh path, which may run on
    /// another thread.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// MinValue makes the first Active Poll send a presence request at once.
    /// </summary>
    private DateTimeOffset _nextPresenceAt = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue makes the first Poll run a terminal-attempt cleanup pass.
    /// </summary>
    private DateTimeOffset _nextTerminalCleanupAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Uses the system clock and passes no ticket validator, so the internal constructor creates
    /// its default one.
    /// </summary>
    public RendezvousHostCoordinator(
        NetManager manager,
        RendezvousNetListener networkEvents,
        IPEndPoint mediator,
        PublishedSession session,
        IRendezvousJoinClient joinClient,
        RendezvousCoordinatorOptions? options = null) : this(
            manager,
            networkEvents,
            mediator,
            session,
            joinClient,
            options,
            new SystemRendezvousCoordinatorClock(),
            tickets: null)
    {
    }

    /// <summary>
    /// Every argument is checked and validated before any handler is attached, so a constructor
    /// that throws leaves no subscription on the listener.
    /// </summary>
    internal RendezvousHostCoordinator(
        NetManager manager,
        RendezvousNetListener networkEvents,
        IPEndPoint mediator,
        PublishedSession session,
        IRendezvousJoinClient joinClient,
        RendezvousCoordinatorOptions? options,
        IRendezvousCoordinatorClock clock,
        ConnectionTicketValidator? tickets)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _networkEvents = networkEvents ?? throw new ArgumentNullException(nameof(networkEvents));
        // The punch listener is captured once, so ReleaseSubscriptions unsubscribes from the same
        // instance it subscribed to.
        _punchEvents = _networkEvents.PunchEvents;
        _mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _joinClient = joinClient ?? throw new ArgumentNullException(nameof(joinClient));
        // Keeps the result of CopyAndValidate, not the caller's options instance.
        _options = (options ?? new()).CopyAndValidate();
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _tickets = tickets ?? new ConnectionTicketValidator(1024);
        RendezvousManagerGuard.Validate(_manager, _networkEvents);
        ValidateInputs();
        _networkEvents.RendezvousConnectionRequest += OnConnectionRequest;
        _networkEvents.RendezvousPeerConnected += OnPeerConnected;
        _networkEvents.RendezvousPeerDisconnected += OnPeerDisconnected;
        _networkEvents.RendezvousNetworkError += OnNetworkError;
        _punchEvents.NatIntroductionSuccess += OnNatIntroductionSuccess;
    }

    /// <summary>
    /// Raised synchronously once per completed attempt, from Poll, from the network handlers or
    /// from Dispose. A subscriber that calls Poll from inside Poll gets an
    /// InvalidOperationException.
    /// </summary>
    public event EventHandler<RendezvousHostAttemptCompletedEventArgs>? AttemptCompleted;

    /// <summary>
    /// Leaves Active only once, through Stop. After that, Poll returns without doing anything.
    /// </summary>
    public RendezvousHostState State { get; private set; } = RendezvousHostState.Active;
    public int PendingAttemptCount => _attempts.Count;
    internal int DeferredRequestCount => _deferredRequests.Count;
    /// <summary>
    /// Fetches the host's attempts, passing 100 to the client, copies them and stores the copy for
    /// the next Poll. The returned count is the size of the snapshot, not the number of attempts
    /// that will start, because ApplySnapshots filters entries later. A second call while one is
    /// running throws instead of waiting.
    /// </summary>
    public async Task<RendezvousClientResult<int>> RefreshJoinAttemptsAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (Interlocked.Exchange(ref _refreshing, 1) != 0)
        {
            throw new InvalidOperationException("A host invitation refresh is already running.");
        }
        try
        {
            var result = await _joinClient.BrowseAllForHostAsync(_session, 100, cancellationToken).ConfigureAwait(false);
            // A failed or empty result leaves any earlier unapplied snapshot in place and passes
            // on the error, message and retry-after value.
            if (!result.IsSuccess || result.Value is null)
            {
                return RendezvousClientResult.Failure<int>(result.Error, result.Message, result.RetryAfterSeconds);
            }

            // Copies each entry so that the stored snapshot shares no instances with the client's
            // result.
            var snapshot = result.Value.Select(CopyAttempt).ToArray();
            // Disposed is checked before and after publishing. If Dispose runs between the first
            // check and the exchange, the second check clears the slot again, so no snapshot
            // survives Dispose.
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(RendezvousHostCoordinator));
            }
            Interlocked.Exchange(ref _latestSnapshot, snapshot);
            if (Volatile.Read(ref _disposed) != 0)
            {
                Interlocked.Exchange(ref _latestSnapshot, null);
                throw new ObjectDisposedException(nameof(RendezvousHostCoordinator));
            }
            return RendezvousClientResult.Success(snapshot.Length);
        }
        finally
        {
            // Reset in finally, so a failed, cancelled or throwing refresh does not block later
            // refreshes.
            Volatile.Write(ref _refreshing, 0);
        }
    }

    /// <summary>
    /// Runs one step of the coordinator. It throws once disposed and returns silently once State is
    /// no longer Active.
    /// </summary>
    public void Poll()
    {
        ThrowIfDisposed();
        if (State != RendezvousHostState.Active)
        {
            return;
        }
        if (Interlocked.Exchange(ref _polling, 1) != 0)
        {
            throw new InvalidOperationException(
                "The Rendezvous coordinator cannot be polled concurrently or recursively.");
        }
        try
        {
            // The snapshot is applied before events are pumped, so introductions and requests
            // handled in this poll can find the attempts it adds.
            ApplySnapshots();
            // If the manager is no longer running, every pending attempt ends as ManagerStopped
            // and the host stops.
            if (!_manager.IsRunning)
            {
                Stop(RendezvousHostState.ManagerStopped, RendezvousConnectionState.ManagerStopped, ConnectionOutcomeKind.ManagerStopped);
                return;
            }
            // Punch events are pumped on both sides of the manager events. The first pass lets a
            // queued introduction move its attempt to Connecting before its connection request is
            // seen. The second pass handles introductions queued during the manager pump and
            // accepts any request deferred in that pump.
            _manager.NatPunchModule.PollEvents();
            _manager.PollEvents();
            _manager.NatPunchModule.PollEvents();
            // An AttemptCompleted subscriber may have disposed the coordinator during the pumps.
            if (State != RendezvousHostState.Active)
            {
                return;
            }
            // Wall time is used for service expiries and presence. Elapsed time is used for local
            // deadlines and retries.
            var now = _clock.UtcNow;
            var elapsed = _clock.Elapsed;
            if (!_manager.IsRunning)
            {
                Stop(RendezvousHostState.ManagerStopped, RendezvousConnectionState.ManagerStopped, ConnectionOutcomeKind.ManagerStopped);
                return;
            }
            RefreshPresence(now);
            ProcessDueDeadlines(elapsed);
            if (State != RendezvousHostState.Active)
            {
                return;
            }
            // Limits the number of retry checks per poll. For example, with 10 ids queued and a
            // limit of 4, four are dequeued. Those still Punching go back to the tail, and the
            // next poll starts at the fifth.
            var checks = Math.Min(_attemptSchedule.Count, _options.MaximumAttemptChecksPerPoll);
            for (var index = 0; index < checks; index++)
            {
                var attemptId = _attemptSchedule.Dequeue();
                // Ids of completed attempts, or of attempts already Connecting, are dropped here
                // for good.
                if (!_attempts.TryGetValue(attemptId, out var attempt)
                    || attempt.State != RendezvousConnectionState.Punching)
                {
                    continue;
                }
                // When a retry is due and the schedule is exhausted, the attempt times out.
                // Otherwise a host-role introduction request with the attempt's mediation handle
                // and capability goes to the mediator, and the request is recorded in the
                // schedule.
                if (attempt.Retry.IsDue(elapsed))
                {
                    if (attempt.Retry.IsExhausted)
                    {
                        CompleteAttempt(
                            attemptId,
                            RendezvousConnectionState.TimedOut,
                            ConnectionOutcomeKind.TraversalTimedOut,
                            RendezvousConnectionOutcomeSource.LocalTraversal,
                            RendezvousConnectionFailureCategory.NatTraversal,
                            RendezvousConnectionPhase.NatTraversal);
                        continue;
                    }
                    _manager.NatPunchModule.SendNatIntroduceRequest(
                        _mediator,
                        NatPunchRequestTokenCodec.Encode(
                            NatPunchPeerRole.Host,
                            attempt.Invitation.MediationHandle,
                            attempt.Invitation.HostPunchCapability));
                    attempt.Retry.RecordRequest();
                }
                // A still-Punching attempt is re-queued whether or not a request was sent.
                _attemptSchedule.Enqueue(attemptId);
            }
            // Runs at most once per second. An entry is removed only after its recorded expiry has
            // passed. From then on, ApplySnapshots already drops a non-cancelled entry with that
            // id through its ExpiresAt check.
            if (now >= _nextTerminalCleanupAt)
            {
                _cleanupScratch.Clear();
                foreach (var terminal in _terminalAttempts)
                {
                    if (terminal.Value <= now)
                    {
                        _cleanupScratch.Add(terminal.Key);
                    }
                }
                foreach (var attemptId in _cleanupScratch)
                {
                    _terminalAttempts.Remove(attemptId);
                }
                _nextTerminalCleanupAt = now + TimeSpan.FromSeconds(1);
            }
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>
    /// Only the first call has any effect. Stop completes every attempt as Disposed, raising
    /// AttemptCompleted, and unsubscribes the handlers. Dispose then clears the remaining
    /// collections. The ticket validator is disposed last, after Stop has revoked each live
    /// attempt's ticket.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        Stop(RendezvousHostState.Disposed, RendezvousConnectionState.Disposed, ConnectionOutcomeKind.CoordinatorDisposed);
        Interlocked.Exchange(ref _latestSnapshot, null);
        _attemptSchedule.Clear();
        _deadlines.Clear();
        _terminalAttempts.Clear();
        _cleanupScratch.Clear();
        _tickets.Dispose();
    }

    /// <summary>
    /// Shows only the listing id, leaving the session's handles and capabilities out of logs.
    /// </summary>
    public override string ToString() => $"[RendezvousHostCoordinator {_session.ListingId}; credentials redacted]";

    /// <summary>
    /// Takes the parked snapshot, leaving the slot empty, and turns its entries into attempts.
    /// Entries with empty ids or handles, or with an invalid capability or ticket digest, are
    /// skipped.
    /// </summary>
    private void ApplySnapshots()
    {
        var snapshot = Interlocked.Exchange(ref _latestSnapshot, null);
        if (snapshot is null)
        {
            return;
        }
        var now = _clock.UtcNow;
        var elapsed = _clock.Elapsed;
        foreach (var attempt in snapshot)
        {
            if (attempt.AttemptId.Value == Guid.Empty
                || attempt.MediationHandle.Value == Guid.Empty
                || !ContractValidation.IsCapabilityValid(attempt.HostPunchCapability)
                || !ContractValidation.IsConnectionTicketValid(attempt.ConnectionTicketDigest))
            {
                continue;
            }
            // A cancelled entry completes its live attempt, if there is one, and is always
            // recorded as terminal. Recording it even when no attempt exists stops a later
            // non-cancelled copy of the same id from starting.
            if (attempt.IsCancelled)
            {
                if (_attempts.ContainsKey(attempt.AttemptId))
                {
                    CompleteAttempt(
                        attempt.AttemptId,
                        RendezvousConnectionState.Cancelled,
                        ConnectionOutcomeKind.Cancelled,
                        RendezvousConnectionOutcomeSource.RendezvousService,
                        RendezvousConnectionFailureCategory.Lifecycle,
                        RendezvousConnectionPhase.Authorization);
                }
                _terminalAttempts[attempt.AttemptId] = attempt.ExpiresAt;
                continue;
            }
            // Already expired, already live and already finished ids are ignored, so applying the
            // same snapshot twice adds nothing.
            if (attempt.ExpiresAt <= now
                || _attempts.ContainsKey(attempt.AttemptId)
                || _terminalAttempts.ContainsKey(attempt.AttemptId))
            {
                continue;
            }
            // Converts the wall-clock expiry to the elapsed clock. For example, with now at
            // 12:00:00, expiry at 12:00:30 and elapsed at 5:00, the deadline is 5:30. With a
            // 10-second PunchTimeout, the punch deadline is min(5:30, 5:10) = 5:10.
            var attemptDeadline = elapsed + (attempt.ExpiresAt - now);
            var punchDeadline = Min(attemptDeadline, elapsed + _options.PunchTimeout);
            _attempts.Add(attempt.AttemptId, new(
                CopyAttempt(attempt),
                new(_options, _clock),
                elapsed,
                attemptDeadline,
                punchDeadline));
            // Only the punch deadline is queued here. Retry sending is driven by the round-robin
            // schedule.
            EnqueueDeadline(new(attempt.AttemptId, RendezvousConnectionState.Punching, punchDeadline));
            _attemptSchedule.Enqueue(attempt.AttemptId);
        }
    }

    /// <summary>
    /// Sends a listing-role presence request with the session's presence handle and capability. It
    /// does nothing before the next due time or once the session has expired. For example, a send
    /// at t with a refresh of 20 seconds schedules the next send for t+20s.
    /// </summary>
    private void RefreshPresence(DateTimeOffset now)
    {
        if (now < _nextPresenceAt || now >= _session.ExpiresAt)
        {
            return;
        }
        _manager.NatPunchModule.SendNatIntroduceRequest(
            _mediator,
            NatPunchRequestTokenCodec.Encode(
                NatPunchPeerRole.Listing,
                _session.HostPresenceHandle,
                _session.HostPresenceCapability));
        _nextPresenceAt = now + TimeSpan.FromSeconds(_session.HostPresenceRefreshAfterSeconds);
    }

    /// <summary>
    /// Acts only when the token decodes, names a live attempt, matches the attempt's ticket digest
    /// and is authorized. Authorization is valid until the earlier of the invitation expiry and now
    /// plus ConnectionTicketLifetime. Any failure is ignored without a response.
    /// </summary>
    private void OnNatIntroductionSuccess(IPEndPoint target, NatAddressType addressType, string encodedIntroduction)
    {
        if (!NatIntroductionTokenCodec.TryDecode(encodedIntroduction, out var token)
            || token is null
            || !_attempts.TryGetValue(token.AttemptId, out var attempt)
            || !NatIntroductionTokenCodec.MatchesDigest(token.ConnectionTicket, attempt.Invitation.ConnectionTicketDigest)
            || !_tickets.TryAuthorize(
                token.AttemptId,
                token.ConnectionTicket,
                Min(attempt.Invitation.ExpiresAt, _clock.UtcNow + _options.ConnectionTicketLifetime)))
        {
            return;
        }
        attempt.State = RendezvousConnectionState.Connecting;
        var elapsed = _clock.Elapsed;
        // Replaces DirectDeadline. A Connecting deadline queued earlier for the same attempt then
        // no longer matches and is skipped as stale.
        attempt.DirectDeadline = Min(attempt.AttemptDeadline, elapsed + _options.DirectConnectTimeout);
        EnqueueDeadline(new(token.AttemptId, RendezvousConnectionState.Connecting, attempt.DirectDeadline.Value));
        // A request held while the attempt was Punching is accepted now.
        if (_deferredRequests.Remove(token.AttemptId, out var deferred))
        {
            AcceptAuthorizedRequest(token.AttemptId, attempt, deferred.Request, deferred.ConnectionTicket);
        }
    }

    /// <summary>
    /// Handles only requests whose payload is recognized as a rendezvous request. Others are left
    /// untouched, neither accepted nor rejected. Here only the ticket digest is compared; the
    /// ticket itself is consumed in AcceptAuthorizedRequest.
    /// </summary>
    private void OnConnectionRequest(ConnectionRequest request)
    {
        var data = request.Data.GetRemainingBytesSpan();
        if (!DirectConnectionRequestCodec.IsRendezvousRequest(data))
        {
            return;
        }
        if (!DirectConnectionRequestCodec.TryDecode(data, out var directRequest)
            || directRequest is null
            || !_attempts.TryGetValue(directRequest.AttemptId, out var attempt)
            || !NatIntroductionTokenCodec.MatchesDigest(
                directRequest.ConnectionTicket,
                attempt.Invitation.ConnectionTicketDigest))
        {
            request.RejectForce();
            return;
        }
        // The joiner can reach the host before the host sees the introduction, so the request is
        // held instead of rejected. A newer request for the same attempt replaces the held one,
        // which is rejected so the manager does not keep it pending.
        if (attempt.State == RendezvousConnectionState.Punching)
        {
            if (_deferredRequests.TryGetValue(directRequest.AttemptId, out var replaced))
            {
                replaced.Request.RejectForce();
            }
            _deferredRequests[directRequest.AttemptId] = new(request, directRequest.ConnectionTicket);
            return;
        }
        // Only Connecting attempts get this far and have the request passed to acceptance.
        if (attempt.State != RendezvousConnectionState.Connecting)
        {
            request.RejectForce();
            return;
        }
        AcceptAuthorizedRequest(directRequest.AttemptId, attempt, request, directRequest.ConnectionTicket);
    }

    /// <summary>
    /// Peers the coordinator did not accept are ignored. A connected attempt keeps its peer, and
    /// the peer is passed into the outcome.
    /// </summary>
    private void OnPeerConnected(NetPeer peer)
    {
        if (_acceptedPeers.TryGetValue(peer, out var attemptId))
        {
            CompleteAttempt(
                attemptId,
                RendezvousConnectionState.Connected,
                ConnectionOutcomeKind.Connected,
                RendezvousConnectionOutcomeSource.LocalTraversal,
                RendezvousConnectionFailureCategory.None,
                RendezvousConnectionPhase.Complete,
                peer);
        }
    }

    /// <summary>
    /// A disconnect of an accepted peer before PeerConnected ends its attempt as TimedOut on a
    /// timeout reason and as Failed otherwise. After a successful connection the mapping is gone,
    /// so later disconnects are ignored.
    /// </summary>
    private void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        if (_acceptedPeers.TryGetValue(peer, out var attemptId))
        {
            var kind = disconnectInfo.Reason == DisconnectReason.Timeout
                ? ConnectionOutcomeKind.DirectConnectTimedOut
                : ConnectionOutcomeKind.DirectConnectFailed;
            CompleteAttempt(
                attemptId,
                kind == ConnectionOutcomeKind.DirectConnectTimedOut
                    ? RendezvousConnectionState.TimedOut
                    : RendezvousConnectionState.Failed,
                kind,
                RendezvousConnectionOutcomeSource.LocalTraversal,
                RendezvousConnectionFailureCategory.DirectConnection,
                RendezvousConnectionPhase.DirectConnection);
        }
    }

    /// <summary>
    /// Only errors from the mediator endpoint count. They fail every Punching attempt as
    /// MediationRejected and leave Connecting attempts alone. The ids are copied first because
    /// completion removes entries from _attempts.
    /// </summary>
    private void OnNetworkError(IPEndPoint endpoint, SocketError socketError)
    {
        if (!endpoint.Equals(_mediator))
        {
            return;
        }
        foreach (var attemptId in _attempts
            .Where(item => item.Value.State == RendezvousConnectionState.Punching)
            .Select(item => item.Key)
            .ToArray())
        {
            CompleteAttempt(
                attemptId,
                RendezvousConnectionState.Rejected,
                ConnectionOutcomeKind.MediationRejected,
                RendezvousConnectionOutcomeSource.LocalTraversal,
                RendezvousConnectionFailureCategory.Mediation,
                RendezvousConnectionPhase.Mediation);
        }
    }

    /// <summary>
    /// Raises AttemptCompleted only when the attempt was still live, so duplicate completions from
    /// events and deadlines are silent.
    /// </summary>
    private void CompleteAttempt(
        JoinAttemptId attemptId,
        RendezvousConnectionState state,
        ConnectionOutcomeKind kind,
        RendezvousConnectionOutcomeSource source,
        RendezvousConnectionFailureCategory category,
        RendezvousConnectionPhase phase,
        NetPeer? peer = null)
    {
        if (TryCompleteAttempt(attemptId, state, kind, source, category, phase, peer, out var completion))
        {
            AttemptCompleted?.Invoke(this, completion!);
        }
    }

    /// <summary>
    /// Removes the attempt and releases what it held. An accepted peer is unmapped, and
    /// disconnected unless the outcome is Connected. A deferred request is rejected. The ticket is
    /// revoked. The id is recorded as terminal until the invitation expiry. The outcome's duration
    /// is the elapsed time since StartedAt.
    /// </summary>
    private bool TryCompleteAttempt(
        JoinAttemptId attemptId,
        RendezvousConnectionState state,
        ConnectionOutcomeKind kind,
        RendezvousConnectionOutcomeSource source,
        RendezvousConnectionFailureCategory category,
        RendezvousConnectionPhase phase,
        NetPeer? peer,
        out RendezvousHostAttemptCompletedEventArgs? completion)
    {
        completion = null;
        if (!_attempts.Remove(attemptId, out var attempt))
        {
            return false;
        }
        if (attempt.AcceptedPeer is { } acceptedPeer)
        {
            _acceptedPeers.Remove(acceptedPeer);
            if (kind != ConnectionOutcomeKind.Connected)
            {
                acceptedPeer.Disconnect();
            }
        }
        if (_deferredRequests.Remove(attemptId, out var deferred))
        {
            deferred.Request.RejectForce();
        }
        _tickets.Revoke(attemptId);
        _terminalAttempts[attemptId] = attempt.Invitation.ExpiresAt;
        var outcome = RendezvousConnectionOutcome.Create(
            kind,
            source,
            category,
            phase,
            _clock.Elapsed - attempt.StartedAt,
            peer: peer);
        completion = new(attemptId, state, outcome);
        return true;
    }

    /// <summary>
    /// Only the first call while Active has any effect. State is set first, so code reached from
    /// completion sees the host as stopped. Events are collected and raised only after every
    /// attempt is removed and the handlers are unsubscribed.
    /// </summary>
    private void Stop(
        RendezvousHostState hostState,
        RendezvousConnectionState attemptState,
        ConnectionOutcomeKind outcomeKind)
    {
        if (State != RendezvousHostState.Active)
        {
            return;
        }
        State = hostState;
        var events = new List<RendezvousHostAttemptCompletedEventArgs>();
        foreach (var attemptId in _attempts.Keys.ToArray())
        {
            // The reported phase follows the attempt's state: DirectConnection for Connecting and
            // NatTraversal for Punching.
            var phase = _attempts[attemptId].State == RendezvousConnectionState.Connecting
                ? RendezvousConnectionPhase.DirectConnection
                : RendezvousConnectionPhase.NatTraversal;
            if (TryCompleteAttempt(
                attemptId,
                attemptState,
                outcomeKind,
                RendezvousConnectionOutcomeSource.Lifecycle,
                RendezvousConnectionFailureCategory.Lifecycle,
                phase,
                peer: null,
                out var completion))
            {
                events.Add(completion!);
            }
        }
        ReleaseSubscriptions();
        foreach (var completion in events)
        {
            AttemptCompleted?.Invoke(this, completion);
        }
    }

    /// <summary>
    /// Guarded by a flag so that the handlers are removed only once.
    /// </summary>
    private void ReleaseSubscriptions()
    {
        if (_subscriptionsReleased)
        {
            return;
        }
        _networkEvents.RendezvousConnectionRequest -= OnConnectionRequest;
        _networkEvents.RendezvousPeerConnected -= OnPeerConnected;
        _networkEvents.RendezvousPeerDisconnected -= OnPeerDisconnected;
        _networkEvents.RendezvousNetworkError -= OnNetworkError;
        _punchEvents.NatIntroductionSuccess -= OnNatIntroductionSuccess;
        _subscriptionsReleased = true;
    }

    /// <summary>
    /// Requires a mediator port from 1 to 65535, a non-empty presence handle, a valid presence
    /// capability, a refresh interval of at least one second and a session that has not yet
    /// expired.
    /// </summary>
    private void ValidateInputs()
    {
        if (_mediator.Port is < 1 or > ushort.MaxValue
            || _session.HostPresenceHandle.Value == Guid.Empty
            || !ContractValidation.IsCapabilityValid(_session.HostPresenceCapability)
            || _session.HostPresenceRefreshAfterSeconds < 1
            || _session.ExpiresAt <= _clock.UtcNow)
        {
            throw new ArgumentException("The host traversal inputs are invalid.");
        }
    }

    /// <summary>
    /// Copies the six invitation fields into a new instance, so each stored attempt owns its own
    /// invitation.
    /// </summary>
    private static HostJoinAttempt CopyAttempt(HostJoinAttempt attempt) => new()
    {
        AttemptId = attempt.AttemptId,
        MediationHandle = attempt.MediationHandle,
        HostPunchCapability = attempt.HostPunchCapability,
        ConnectionTicketDigest = attempt.ConnectionTicketDigest,
        IsCancelled = attempt.IsCancelled,
        ExpiresAt = attempt.ExpiresAt
    };

    /// <summary>
    /// On a tie, both helpers return the left value.
    /// </summary>
    private static TimeSpan Min(TimeSpan left, TimeSpan right) => left <= right ? left : right;
    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right) => left <= right ? left : right;
    /// <summary>
    /// Deadlines with equal ticks go into one queue and fire in the order they were added.
    /// </summary>
    private void EnqueueDeadline(HostAttemptDeadline deadline)
    {
        if (!_deadlines.TryGetValue(deadline.Deadline.Ticks, out var queue))
        {
            queue = new();
            _deadlines.Add(deadline.Deadline.Ticks, queue);
        }
        queue.Enqueue(deadline);
    }

    /// <summary>
    /// Fires deadlines whose tick is at or before elapsed, earliest first. A deadline is stale and
    /// skipped if its attempt is gone, its state has changed, or the deadline has been replaced. A
    /// deadline that falls at or after the attempt's own deadline is reported as Expired. For
    /// example, with an invitation expiring 8 seconds out and a 10-second punch timeout, both
    /// deadlines are 8 seconds, so the outcome is Expired rather than a traversal timeout.
    /// </summary>
    private void ProcessDueDeadlines(TimeSpan elapsed)
    {
        while (_deadlines.Count > 0)
        {
            var first = _deadlines.First();
            if (first.Key > elapsed.Ticks)
            {
                return;
            }
            var deadline = first.Value.Dequeue();
            if (first.Value.Count == 0)
            {
                _deadlines.Remove(first.Key);
            }
            if (!_attempts.TryGetValue(deadline.AttemptId, out var attempt)
                || attempt.State != deadline.ExpectedState
                || (deadline.ExpectedState == RendezvousConnectionState.Punching
                    ? attempt.PunchDeadline
                    : attempt.DirectDeadline) != deadline.Deadline)
            {
                continue;
            }
            var attemptExpired = elapsed >= attempt.AttemptDeadline;
            CompleteAttempt(
                deadline.AttemptId,
                RendezvousConnectionState.TimedOut,
                attemptExpired ? ConnectionOutcomeKind.Expired
                    : deadline.ExpectedState == RendezvousConnectionState.Punching
                        ? ConnectionOutcomeKind.TraversalTimedOut
                        : ConnectionOutcomeKind.DirectConnectTimedOut,
                attemptExpired ? RendezvousConnectionOutcomeSource.RendezvousService
                    : RendezvousConnectionOutcomeSource.LocalTimeout,
                attemptExpired ? RendezvousConnectionFailureCategory.Expired
                    : deadline.ExpectedState == RendezvousConnectionState.Punching
                        ? RendezvousConnectionFailureCategory.NatTraversal
                        : RendezvousConnectionFailureCategory.DirectConnection,
                attemptExpired ? RendezvousConnectionPhase.Expired
                    : deadline.ExpectedState == RendezvousConnectionState.Punching
                        ? RendezvousConnectionPhase.NatTraversal
                        : RendezvousConnectionPhase.DirectConnection);
            // A subscriber may have disposed the coordinator while the attempt was being
            // completed.
            if (State != RendezvousHostState.Active)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Consumes the ticket, and any result other than Accepted rejects the request. The accepted
    /// peer is recorded so that connect and disconnect events can find the attempt. The attempt
    /// stays Connecting until PeerConnected, a disconnect or its direct deadline.
    /// </summary>
    private void AcceptAuthorizedRequest(
        JoinAttemptId attemptId,
        PendingHostAttempt attempt,
        ConnectionRequest request,
        string connectionTicket)
    {
        if (_tickets.Consume(attemptId, connectionTicket) != ConnectionTicketConsumptionResult.Accepted)
        {
            request.RejectForce();
            return;
        }
        var peer = request.Accept();
        attempt.AcceptedPeer = peer;
        _acceptedPeers[peer] = attemptId;
    }
    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(RendezvousHostCoordinator));
        }
    }

    /// <summary>
    /// Mutable state for one live attempt. All times are on the elapsed clock, and DirectDeadline
    /// stays null until an introduction is accepted.
    /// </summary>
    private sealed class PendingHostAttempt
    {
        public PendingHostAttempt(
            HostJoinAttempt invitation,
            RendezvousPunchRetrySchedule retry,
            TimeSpan startedAt,
            TimeSpan attemptDeadline,
            TimeSpan punchDeadline)
        {
            Invitation = invitation;
            Retry = retry;
            StartedAt = startedAt;
            AttemptDeadline = attemptDeadline;
            PunchDeadline = punchDeadline;
            State = RendezvousConnectionState.Punching;
        }

        internal HostJoinAttempt Invitation { get; }
        internal RendezvousPunchRetrySchedule Retry { get; }
        internal TimeSpan StartedAt { get; }
        internal TimeSpan AttemptDeadline { get; }
        internal TimeSpan PunchDeadline { get; }
        internal TimeSpan? DirectDeadline { get; set; }
        internal RendezvousConnectionState State { get; set; }
        internal NetPeer? AcceptedPeer { get; set; }
    }

    /// <summary>
    /// Records the state and deadline value at the time of queueing, so ProcessDueDeadlines can
    /// tell whether the attempt has moved on since then.
    /// </summary>
    private sealed class HostAttemptDeadline
    {
        public HostAttemptDeadline(
            JoinAttemptId attemptId,
            RendezvousConnectionState expectedState,
            TimeSpan deadline)
        {
            AttemptId = attemptId;
            ExpectedState = expectedState;
            Deadline = deadline;
        }

        internal JoinAttemptId AttemptId { get; }
        internal RendezvousConnectionState ExpectedState { get; }
        internal TimeSpan Deadline { get; }
    }

    /// <summary>
    /// Pairs a held request with the ticket it carried, so the ticket can be consumed once the
    /// introduction arrives.
    /// </summary>
    private sealed class DeferredConnectionRequest
    {
        public DeferredConnectionRequest(ConnectionRequest request, string connectionTicket)
        {
            Request = request;
            ConnectionTicket = connectionTicket;
        }

        internal ConnectionRequest Request { get; }
        internal string ConnectionTicket { get; }
    }
}
