using DradeFen.Rendezvous.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace DradeFen.Rendezvous.Client;

/// <summary>
/// Client for host-owned session publication: registration, lease renewal,
/// metadata updates, and deregistration.
/// </summary>
public interface IRendezvousPublisherClient
{
    /// <summary>Registers a hosted session with the service.</summary>
    Task<RendezvousClientResult<PublishedSession>> RegisterAsync(
        RegisterSessionRequest request,
        string publisherCredential,
        CancellationToken cancellationToken = default);

    /// <summary>Renews the lease of a published session.</summary>
    Task<RendezvousClientResult<RenewLeaseResponse>> RenewAsync(
        PublishedSession session,
        string publisherCredential,
        CancellationToken cancellationToken = default);

    /// <summary>Updates a published session.</summary>
    Task<RendezvousClientResult<bool>> UpdateAsync(
        PublishedSession session,
        UpdateSessionRequest request,
        string publisherCredential,
        CancellationToken cancellationToken = default);

    /// <summary>Removes a published session from the service.</summary>
    Task<RendezvousClientResult<bool>> DeregisterAsync(
        PublishedSession session,
        string publisherCredential,
        CancellationToken cancellationToken = default);
}
