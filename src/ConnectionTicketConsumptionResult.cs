using System;

namespace DradeFen.Rendezvous.Client;

/// <summary>Monotonic local elapsed time derived from UTC start/end ticks.</summary>
internal interface IRendezvousCoordinatorClock
{
    /// <summary>
    /// Wall-clock instant. It can jump if system time is changed.
    /// </summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>
    /// Time since the clock started. Intervals are measured with this rather than by subtracting
    /// two UtcNow readings.
    /// </summary>
    TimeSpan Elapsed { get; }
}

/// <summary>
/// Payload-free local report of the first binary admission outcome that
/// LiteNetLib exposes through ordinary idle application DATA.  Direct Connect
/// remains in Connecting because this is not the final LiteNetLib Connected.
/// </summary>
public enum ConnectionTicketConsumptionResult
{
    /// <summary>The ticket was accepted.</summary>
    Accepted = 1,

    /// <summary>The host had no pending attempt matching the uninterpreted hash.</summary>
    NotFound = 2,

    /// <summary>The ticket was published and then reached its expiry.</summary>
    Expired = 3,

    /// <summary>Another host-side policy (capacity, compatibility, revocation)
    /// rejected it.</summary>
    Rejected = 4,

    /// <summary>The one-time admission secret was already consumed.</summary>
    AlreadyConsumed = 5,

    /// <summary>The host owner revoked the attempt before consumption.</summary>
    Revoked = 6,
}
