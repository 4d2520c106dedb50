namespace DradeFen.Rendezvous.Contracts;

/// <summary>Typed error codes carried by <see cref="ApiError"/> and client results.</summary>
public enum RendezvousErrorCode
{
    /// <summary>Success.</summary>
    None = 0,

    /// <summary>A query or body broke a contract rule.</summary>
    Validation = 1,

    /// <summary>No credential was presented.</summary>
    Unauthenticated = 2,

    /// <summary>The credential, lease token or capability was wrong.</summary>
    Unauthorized = 3,

    /// <summary>The addressed resource does not exist.</summary>
    NotFound = 4,

    /// <summary>The request conflicts with the resource's current state.</summary>
    Conflict = 5,

    /// <summary>The addressed resource has expired.</summary>
    Expired = 6,

    /// <summary>Too many requests; retry later.</summary>
    RateLimited = 7,

    /// <summary>The service could not answer; retry later.</summary>
    ServiceUnavailable = 8,

    /// <summary>A service the Rendezvous service depends on failed; retry later.</summary>
    DownstreamFailure = 9,

    /// <summary>The service's answer could not be read.</summary>
    InvalidResponse = 10,

    /// <summary>The connection to the service failed.</summary>
    TransportFailure = 11,

    /// <summary>The lease token is stale.</summary>
    LeaseConflict = 12,

    /// <summary>The lease has lapsed.</summary>
    LeaseExpired = 13,

    /// <summary>The Rendezvous service cannot be used for this game.</summary>
    RendezvousUnavailable = 14,

    /// <summary>The host refused the invitation.</summary>
    InvitationRejected = 15,

    /// <summary>The session runs another protocol version.</summary>
    ProtocolMismatch = 16,

    /// <summary>The session reference is malformed.</summary>
    InvalidSession = 17,

    /// <summary>No such session is listed.</summary>
    SessionNotFound = 18,

    /// <summary>The session's lease has lapsed.</summary>
    SessionExpired = 19,

    /// <summary>The session has no free slot.</summary>
    SessionFull = 20,

    /// <summary>A bound on the number of items or pages was reached.</summary>
    LimitExceeded = 21,

    /// <summary>The host has not shown presence recently.</summary>
    HostUnavailable = 22,

    /// <summary>Browsing reached the caller's page limit.</summary>
    BrowsePageLimitExceeded = 23,
}

/// <summary>How a connection attempt ended; <see cref="Connected"/> is the one success.</summary>
public enum ConnectionOutcomeKind
{
    /// <summary>The direct connection was established.</summary>
    Connected = 1,

    /// <summary>The caller or the service cancelled the attempt.</summary>
    Cancelled = 2,

    /// <summary>The player's coordinator was disposed first.</summary>
    Disposed = 3,

    /// <summary>The LiteNetLib manager stopped first.</summary>
    ManagerStopped = 4,

    /// <summary>The attempt's authorization expired.</summary>
    AuthorizationExpired = 5,

    /// <summary>No NAT introduction arrived in time.</summary>
    PunchTimeout = 6,

    /// <summary>The direct connection was not established in time.</summary>
    DirectTimeout = 7,

    /// <summary>The direct connection request could not be sent.</summary>
    SendFailed = 8,

    /// <summary>The host rejected the direct connection.</summary>
    ConnectionRejected = 9,

    /// <summary>The mediator could not be reached.</summary>
    CoordinatorRejected = 10,

    /// <summary>The service could not be used.</summary>
    RendezvousUnavailable = 11,

    /// <summary>The host refused the invitation.</summary>
    HostRejected = 12,

    /// <summary>The session runs another protocol version.</summary>
    ProtocolMismatch = 13,

    /// <summary>The session is gone or was never there.</summary>
    InvitationUnavailable = 14,

    /// <summary>The session is full.</summary>
    Full = 15,

    /// <summary>The host is not present.</summary>
    HostOffline = 16,

    /// <summary>The service asked the caller to slow down.</summary>
    RateLimited = 17,

    /// <summary>Any other service failure.</summary>
    UnknownFailure = 18,

    /// <summary>Host side: the punch requests ran out without an introduction.</summary>
    TraversalTimedOut = 19,

    /// <summary>Host side: the mediator could not be reached.</summary>
    MediationRejected = 20,

    /// <summary>Host side: the accepted player did not connect in time.</summary>
    DirectConnectTimedOut = 21,

    /// <summary>Host side: the accepted player disconnected before connecting.</summary>
    DirectConnectFailed = 22,

    /// <summary>Host side: the coordinator was disposed first.</summary>
    CoordinatorDisposed = 23,

    /// <summary>Host side: the attempt expired.</summary>
    Expired = 24,
}

/// <summary>Coarse elapsed-time range sent with an outcome report instead of the exact duration.</summary>
public enum ConnectionElapsedBucket
{
    /// <summary>Under one second.</summary>
    SubSecond = 1,

    /// <summary>One to five seconds.</summary>
    OneToFiveSeconds = 2,

    /// <summary>Five to fifteen seconds.</summary>
    FiveToFifteenSeconds = 3,

    /// <summary>Fifteen to thirty seconds.</summary>
    FifteenToThirtySeconds = 4,

    /// <summary>Thirty seconds or more.</summary>
    ThirtySecondsOrMore = 5,
}

/// <summary>Kinds of session stream events.</summary>
public enum SessionStreamEventKind
{
    /// <summary>A listing was added or changed.</summary>
    Upsert = 1,

    /// <summary>A listing left.</summary>
    Remove = 2,

    /// <summary>Drop every listing held; upserts of the current set follow.</summary>
    Reset = 3,

    /// <summary>Nothing changed; the stream is alive.</summary>
    KeepAlive = 4,
}

/// <summary>Whether a listing shows in browse results and the stream.</summary>
public enum ListingVisibility
{
    /// <summary>Browsable.</summary>
    Public = 1,

    /// <summary>Reachable only by its full triple.</summary>
    Private = 2,
}

/// <summary>How the service trusts a listing's publisher.</summary>
public enum PublisherTrustMode
{
    /// <summary>The listing was registered with a publisher credential.</summary>
    PublisherCredential = 1,
}

/// <summary>Which side sends a NAT punch request to the mediator.</summary>
public enum NatPunchPeerRole
{
    /// <summary>The joining player, for one attempt.</summary>
    Client = 1,

    /// <summary>The host, for one attempt.</summary>
    Host = 2,

    /// <summary>The host, showing presence for its listing.</summary>
    Listing = 3,
}
