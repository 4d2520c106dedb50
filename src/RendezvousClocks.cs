using System;
using System.Threading;
using System.Threading.Tasks;

namespace DradeFen.Rendezvous.Client;

/// <summary>Caller-thread clock for direct-connection timing.</summary>
public interface IRendezvousDelay
{
    /// <summary>
    /// Delays for <paramref name="delay"/> or until cancelled.  Implementations
    /// must not advance or require any service-side time.
    /// </summary>
    Task DelayAsync(
        TimeSpan delay,
        CancellationToken cancellationToken);
}

/// <summary>
/// This clock exposes only wall time, with no elapsed counter.
/// </summary>
internal interface IConnectionTicketClock
{
    DateTimeOffset UtcNow { get; }
}
