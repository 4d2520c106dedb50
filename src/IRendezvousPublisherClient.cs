using DradeFen.Rendezvous.Contracts;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;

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
