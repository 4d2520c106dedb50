using DradeFen.Rendezvous.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DradeFen.Rendezvous.Client;

/// <summary>
/// Information-only client for searchable backend browse reads.
///
/// <para>
/// None of the methods on this interface carry a publisher credential: clients
/// can browse, page, deep-link, and stream without proving host authority.
/// </para>
/// </summary>
public interface IRendezvousSessionBrowserClient
{
    /// <summary>
    /// Performs one bounded page of session-browse work.
    /// </summary>
    Task<RendezvousClientResult<BrowseSessionsResponse>>
        BrowseAsync(BrowseSessionsRequest request,
                    CancellationToken cancellationToken = default);

    /// <summary>
    /// Drives <see cref="BrowseAsync"/> to termination and returns the full
    /// listing set.
    /// </summary>
    /// <param name="maximumPages">Safety bound for the backend pagination.</param>
    Task<RendezvousClientResult<IReadOnlyList<SessionListing>>>
        BrowseAllAsync(
            BrowseSessionsRequest request,
            int maximumPages = 100,
            CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves one listing by its full triple.  Designed for deep-links and
    /// notification taps: the caller already knows the exact lobby id and
    /// game+environment+protocol bucket, so the call is a single O(1) read.
    /// </summary>
    Task<RendezvousClientResult<GetSessionResponse>>
        GetAsync(SessionListingId listingId,
                 GameId gameId,
                 EnvironmentId environmentId,
                 uint protocolVersion,
                 CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the per-filter stream from <paramref name="streamCursor"/> and
    /// yields typed change events.
    /// </summary>
    IAsyncEnumerable<RendezvousClientResult<SessionStreamEvent>>
        StreamAsync(BrowseSessionsRequest request,
                    string streamCursor,
                    CancellationToken cancellationToken = default);
}
