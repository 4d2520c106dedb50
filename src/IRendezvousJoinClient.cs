using DradeFen.Rendezvous.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DradeFen.Rendezvous.Client;

/// <summary>
/// Client for creating, cancelling, browsing, and reporting join attempts.
/// </summary>
public interface IRendezvousJoinClient
{
    /// <summary>
    /// Creates a join attempt and starts the connection, optionally falling
    /// back to a configured dedicated endpoint.
    /// </summary>
    Task<RendezvousConnectionStartResult> CreateConnectionAttemptAsync(
        CreateJoinAttemptRequest request,
        NetworkEndpoint? dedicatedFallback = null,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a join attempt at the service.</summary>
    Task<RendezvousClientResult<CreateJoinAttemptResponse>> CreateAsync(
        CreateJoinAttemptRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Cancels a previously created join attempt.</summary>
    Task<RendezvousClientResult<bool>> CancelAsync(
        CreateJoinAttemptResponse attempt,
        CancellationToken cancellationToken = default);

    /// <summary>Reads one page of join attempts addressed to a published session.</summary>
    Task<RendezvousClientResult<BrowseHostJoinAttemptsResponse>> BrowseForHostAsync(
        PublishedSession session,
        int pageSize = 100,
        string? cursor = null,
        CancellationToken cancellationToken = default);

    /// <summary>Reads every page of join attempts addressed to a published session.</summary>
    Task<RendezvousClientResult<IReadOnlyList<HostJoinAttempt>>> BrowseAllForHostAsync(
        PublishedSession session,
        int maximumPages = 100,
        CancellationToken cancellationToken = default);

    /// <summary>Reports the terminal outcome of a join attempt.</summary>
    Task<RendezvousClientResult<ReportConnectionOutcomeResponse>> ReportOutcomeAsync(
        CreateJoinAttemptResponse attempt,
        RendezvousConnectionOutcome outcome,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Outcome-reporting failure classes.
/// </summary>
public enum RendezvousConnectionFailureCategory
{
    /// <summary>No terminal failure has been recorded.</summary>
    None = 0,

    /// <summary>Pagination, total capacity, or the 30-second directory freshness gate failed.</summary>
    Directory = 1,

    /// <summary>Token-bound game/environment/protocol authority is unavailable.</summary>
    Compatibility = 2,

    /// <summary>Join-token, timeout, lease, or host-outcome authorization failed.</summary>
    Authorization = 3,

    /// <summary>A dedicated cap or concrete synchronized-ready host-path cap failed.</summary>
    Capacity = 4,

    /// <summary>A selected host was unavailable, unreadable, expired, or otherwise unusable.</summary>
    HostPresence = 5,

    /// <summary>Bounded mediator discovery, authenticity, policy, or prejoin-delivery was unavailable.</summary>
    Service = 6,

    /// <summary>Service work that is not nominally NAT traversal failed.</summary>
    Mediation = 7,

    /// <summary>RV1, the shared client socket, timing, or environment-scoped punch key failed.</summary>
    NatTraversal = 8,

    /// <summary>The final direct handshake, rejection, or bound timeout failed.</summary>
    DirectConnection = 9,

    /// <summary>Process or manager shutdown was reported as terminal.</summary>
    Lifecycle = 10,

    /// <summary>The attempt's service-issued expiry passed before it completed.</summary>
    Expired = 11,
}

/// <summary>
/// Fixed connection cockpit phases used by diagnostics.
/// </summary>
public enum RendezvousConnectionPhase
{
    /// <summary>Game/environment discovery or configured-dedicated fallback.</summary>
    Directory = 1,

    /// <summary>Host-owned attempt and receiver-side request consumption.</summary>
    Authorization = 2,

    /// <summary>NAT-mediation outcomes.</summary>
    Mediation = 3,

    /// <summary>LiteNetLib Hole Punch progress.</summary>
    NatTraversal = 4,

    /// <summary>Native LiteNetLib connect({selected IP:port}, {GameKey}) stage.</summary>
    DirectConnection = 5,

    /// <summary>Terminal state was committed.</summary>
    Complete = 6,

    /// <summary>The attempt's service-issued expiry ended it.</summary>
    Expired = 7,
}

/// <summary>
/// Dimension recording which component authorized a transition.
/// </summary>
public enum RendezvousConnectionOutcomeSource
{
    /// <summary>Directory, mediation, or channel lifecycle succeeded.</summary>
    RendezvousService = 1,

    /// <summary>LiteNetLib Hole Punch or mediator-prejoin stage failed.</summary>
    LocalTraversal = 2,

    /// <summary>The selected host rejected or did not authorize the final attempt.</summary>
    RemoteHost = 3,

    /// <summary>The local caller explicitly cancelled.</summary>
    Caller = 4,

    /// <summary>An external operation dropped the job (UI abandonment, MonoBehaviour
    /// destruction, app not-responding timeout).  The host's mediation slot frees.</summary>
    Lifecycle = 5,

    /// <summary>A local deadline of the punch or direct-connect phase passed.</summary>
    LocalTimeout = 6,
}

/// <summary>
/// Connection automaton states.
/// </summary>
public enum RendezvousConnectionState
{
    /// <summary>A LiteNetLib Hole Punch request is public and tokenized,
    /// but the native callbacks have not yet reported completion.</summary>
    Punching = 1,

    /// <summary>Compatibility, capacity, mediation, and authorization succeeded;
    /// final direct handshake is underway.</summary>
    Connecting = 2,

    /// <summary>The LiteNetLib peer has reported Connected.</summary>
    Connected = 3,

    /// <summary>The local caller cancelled.</summary>
    Cancelled = 4,

    /// <summary>The direct or mediation deadline expired.</summary>
    TimedOut = 5,

    /// <summary>The host, capacity, compatibility, or lease policy refused the attempt.</summary>
    Rejected = 6,

    /// <summary>The caller-owned manager stopped before completion.</summary>
    ManagerStopped = 7,

    /// <summary>The wrapper cleanup removed its outcome/done-connection wiring.</summary>
    Disposed = 8,

    /// <summary>The direct connection failed for a reason other than a timeout.</summary>
    Failed = 9,
}
