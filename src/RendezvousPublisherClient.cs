/*
 * Registers, renews, updates and removes a session listing through the HTTP transport,
 * authenticating each call with a bearer publisher credential. RegisterAsync wraps the service
 * response in a PublishedSession, whose listing id and lease token address every later call;
 * RenewAsync writes the new expiry and renew interval back into that object. Request bodies are
 * copied before sending, so every retry serializes the same snapshot even if the caller edits its
 * objects in the meantime. The delay source is shared with the transport and with the lease
 * maintainers this client creates.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    public sealed class RendezvousPublisherClient : IRendezvousPublisherClient
    {
        private readonly RendezvousHttpTransport _transport;
        /// <summary>
        /// Passed to lease maintainers so they wait through the same delay implementation as
        /// transport retries.
        /// </summary>
        private readonly IRendezvousDelay _delay;

        public RendezvousPublisherClient(
            HttpClient httpClient,
            RendezvousClientOptions? options = null,
            IRendezvousDelay? delay = null)
        {
            _delay = delay ?? new SystemRendezvousDelay();
            _transport = new RendezvousHttpTransport(httpClient, options, _delay);
        }

        public async Task<RendezvousClientResult<PublishedSession>> RegisterAsync(
            RegisterSessionRequest request,
            string publisherCredential,
            CancellationToken cancellationToken = default)
        {
            if (request is null) { throw new ArgumentNullException(nameof(request)); }
            var body = CopyRegistration(request);
            var result = await _transport.SendSafeAsync<RegisterSessionResponse>(
                () => RendezvousHttpTransport.JsonRequest(HttpMethod.Post, "v1/sessions", body, publisherCredential),
                cancellationToken).ConfigureAwait(false);
            // A failure keeps the transport's error code, message and retry hint, which are
            // re-wrapped under the PublishedSession type.
            return result.IsSuccess && result.Value is not null
                ? RendezvousClientResult.Success(new PublishedSession(result.Value))
                : RendezvousClientResult.Failure<PublishedSession>(result.Error, result.Message, result.RetryAfterSeconds);
        }

        public async Task<RendezvousClientResult<RenewLeaseResponse>> RenewAsync(
            PublishedSession session,
            string publisherCredential,
            CancellationToken cancellationToken = default)
        {
            if (session is null) { throw new ArgumentNullException(nameof(session)); }
            var result = await _transport.SendSafeAsync<RenewLeaseResponse>(
                () => RendezvousHttpTransport.JsonRequest(HttpMethod.Post, $"v1/sessions/{session.ListingId}/renew",
                    new RenewLeaseRequest { LeaseToken = session.LeaseToken }, publisherCredential),
                cancellationToken).ConfigureAwait(false);
            // Only a successful renewal touches the session; a failed one leaves the previous
            // expiry and interval in place.
            if (result.IsSuccess && result.Value is not null)
            {
                session.ExpiresAt = result.Value.ExpiresAt;
                session.LeaseRenewAfterSeconds = result.Value.RenewAfterSeconds;
            }
            return result;
        }

        /// <summary>
        /// The lease token comes from the session, not from the request, so any token set on the
        /// request is ignored. The bool result is true when the service answers 204.
        /// </summary>
        public Task<RendezvousClientResult<bool>> UpdateAsync(
            PublishedSession session,
            UpdateSessionRequest request,
            string publisherCredential,
            CancellationToken cancellationToken = default)
        {
            if (session is null) { throw new ArgumentNullException(nameof(session)); }
            if (request is null) { throw new ArgumentNullException(nameof(request)); }
            var body = new UpdateSessionRequest
            {
                ContractVersion = request.ContractVersion,
                LeaseToken = session.LeaseToken,
                RegionId = request.RegionId,
                ProtocolVersion = request.ProtocolVersion,
                Visibility = request.Visibility,
                BuildVersion = request.BuildVersion,
                DisplayName = request.DisplayName,
                Capacity = CopyCapacity(request.Capacity),
                Metadata = CopyMetadata(request.Metadata),
                DedicatedFallback = RendezvousEndpoint.Copy(request.DedicatedFallback)
            };
            // The listing id is placed in the path through its string form.
            return _transport.SendSafeAsync<bool>(
                () => RendezvousHttpTransport.JsonRequest(HttpMethod.Put, $"v1/sessions/{session.ListingId}",
                    body, publisherCredential),
                cancellationToken);
        }

        public Task<RendezvousClientResult<bool>> DeregisterAsync(
            PublishedSession session,
            string publisherCredential,
            CancellationToken cancellationToken = default)
        {
            if (session is null) { throw new ArgumentNullException(nameof(session)); }
            // The DELETE carries a JSON body holding the lease token, and the bearer credential
            // goes in the header.
            return _transport.SendSafeAsync<bool>(
                () => RendezvousHttpTransport.JsonRequest(HttpMethod.Delete, $"v1/sessions/{session.ListingId}",
                    new DeleteSessionRequest { LeaseToken = session.LeaseToken }, publisherCredential),
                cancellationToken);
        }

        /// <summary>
        /// The credential is checked here, so a blank one fails at creation rather than at the
        /// maintainer's first renewal.
        /// </summary>
        public SessionLeaseMaintainer CreateLeaseMaintainer(PublishedSession session, string publisherCredential) =>
            new(this, session ?? throw new ArgumentNullException(nameof(session)),
                RendezvousHttpTransport.RequireCredential(publisherCredential), _delay);

        private static RegisterSessionRequest CopyRegistration(RegisterSessionRequest request) => new()
        {
            ContractVersion = request.ContractVersion,
            IdempotencyKey = request.IdempotencyKey,
            GameId = request.GameId,
            EnvironmentId = request.EnvironmentId,
            RegionId = request.RegionId,
            ProtocolVersion = request.ProtocolVersion,
            BuildVersion = request.BuildVersion,
            DisplayName = request.DisplayName,
            Visibility = request.Visibility,
            Capacity = CopyCapacity(request.Capacity),
            Metadata = CopyMetadata(request.Metadata),
            DedicatedFallback = RendezvousEndpoint.Copy(request.DedicatedFallback)
        };

        /// <summary>
        /// Capacity must be non-null because its fields are read directly.
        /// </summary>
        private static SessionCapacity CopyCapacity(SessionCapacity capacity) =>
            new() { CurrentPlayers = capacity.CurrentPlayers, MaximumPlayers = capacity.MaximumPlayers };

        /// <summary>
        /// The copy always uses ordinal key comparison, whatever comparer the source dictionary
        /// used; a null dictionary makes the constructor throw.
        /// </summary>
        private static Dictionary<string, string> CopyMetadata(
            Dictionary<string, string> metadata) =>
            new(metadata, StringComparer.Ordinal);
    }
}
