/*
 * Client for the rendezvous service's join-attempt endpoints, used on the joining side to create,
 * cancel and report on attempts, and on the host side to page through attempts against a published
 * session. Each public method checks its arguments at once and then gives the shared transport a
 * factory that builds the HTTP request. Join-side calls send the attempt's client punch capability
 * in a header, and host browsing sends the session's lease token. CreateConnectionAttemptAsync
 * times CreateAsync and turns its result into a start result. BrowseAllForHostAsync repeats
 * BrowseForHostAsync, following cursors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    public sealed class RendezvousJoinClient : IRendezvousJoinClient
    {
        private const string LeaseTokenHeader = "X-Rendezvous-Lease-Token";
        private const string ClientPunchCapabilityHeader = "X-Rendezvous-Client-Punch-Capability";
        /// <summary>
        /// Built once from the supplied HttpClient, options and delay, and shared by every call on
        /// this client.
        /// </summary>
        private readonly RendezvousHttpTransport _transport;

        public RendezvousJoinClient(HttpClient httpClient, RendezvousClientOptions options = null, IRendezvousDelay delay = null)
        {
            _transport = new RendezvousHttpTransport(httpClient, options, delay);
        }

        public Task<RendezvousClientResult<CreateJoinAttemptResponse>> CreateAsync(CreateJoinAttemptRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Only these six fields go into the body sent to the service.
            var body = new CreateJoinAttemptRequest
            {
                ContractVersion = request.ContractVersion,
                IdempotencyKey = request.IdempotencyKey,
                GameId = request.GameId,
                EnvironmentId = request.EnvironmentId,
                ListingId = request.ListingId,
                ProtocolVersion = request.ProtocolVersion
            };
            // A factory is passed rather than a ready request, because a request message can be sent
            // only once and each retry needs a fresh one.
            return _transport.SendSafeAsync<CreateJoinAttemptResponse>(() =>
                RendezvousHttpTransport.JsonRequest(HttpMethod.Post, "v1/join-attempts", body), cancellationToken);
        }

        public async Task<RendezvousConnectionStartResult> CreateConnectionAttemptAsync(
            CreateJoinAttemptRequest request,
            NetworkEndpoint dedicatedFallback = null,
            CancellationToken cancellationToken = default)
        {
            // Validated up front so that a bad endpoint throws before any request is made.
            if (dedicatedFallback != null && !ContractValidation.IsNetworkEndpointValid(dedicatedFallback)) throw new ArgumentException("The dedicated fallback endpoint is invalid.", nameof(dedicatedFallback));
            // Measures only the service call; the result becomes the outcome's Elapsed.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                RendezvousClientResult<CreateJoinAttemptResponse> result = await CreateAsync(request, cancellationToken).ConfigureAwait(false);
                stopwatch.Stop();
                // A failed call becomes a completed start result whose outcome comes from the
                // error code, with the fallback attached.
                return result.IsSuccess && result.Value != null
                    ? RendezvousConnectionStartResult.ReadyForTraversal(result.Value)
                    : RendezvousConnectionStartResult.Completed(
                        RendezvousConnectionOutcome.FromServiceError(result.Error, stopwatch.Elapsed, dedicatedFallback));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation through the caller's own token becomes a Cancelled outcome; an
                // OperationCanceledException thrown while that token is not cancelled propagates.
                stopwatch.Stop();
                return RendezvousConnectionStartResult.Completed(RendezvousConnectionOutcome.Create(
                    ConnectionOutcomeKind.Cancelled,
                    RendezvousConnectionOutcomeSource.Caller,
                    RendezvousConnectionFailureCategory.Lifecycle,
                    RendezvousConnectionPhase.Authorization,
                    stopwatch.Elapsed,
                    dedicatedFallback));
            }
        }

        public Task<RendezvousClientResult<bool>> CancelAsync(CreateJoinAttemptResponse attempt, CancellationToken cancellationToken = default)
        {
            if (attempt == null) throw new ArgumentNullException(nameof(attempt));
            // The capability check runs inside the factory, so a missing capability throws only
            // when the transport builds the request, not on entry.
            return _transport.SendSafeAsync<bool>(() => HeaderRequest(HttpMethod.Delete, $"v1/join-attempts/{attempt.AttemptId}", ClientPunchCapabilityHeader, RequireHeaderValue(attempt.ClientPunchCapability, nameof(attempt))), cancellationToken);
        }

        public Task<RendezvousClientResult<BrowseHostJoinAttemptsResponse>> BrowseForHostAsync(
            PublishedSession session,
            int pageSize = 100,
            string cursor = null,
            CancellationToken cancellationToken = default)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // The page size must be 1 through 100.
            if (pageSize < 1 || pageSize > 100) throw new ArgumentOutOfRangeException(nameof(pageSize));
            // The query is built once and reused by every retry; the cursor is URL-escaped and is
            // left out for the first page.
            string query = $"v1/sessions/{session.ListingId}/join-attempts" +
                $"?contractVersion={RendezvousSessionBrowserClient.CurrentContractVersion}" +
                $"&pageSize={pageSize}" +
                (cursor == null ? string.Empty : "&cursor=" + Uri.EscapeDataString(cursor));
            return _transport.SendSafeAsync<BrowseHostJoinAttemptsResponse>(() => HeaderRequest(HttpMethod.Get, query, LeaseTokenHeader, RequireHeaderValue(session.LeaseToken, nameof(session))), cancellationToken);
        }

        /// <summary>
        /// Collects every page into one list, requesting 100 attempts per page, and fails rather
        /// than returning a partial list.
        /// </summary>
        public async Task<RendezvousClientResult<IReadOnlyList<HostJoinAttempt>>> BrowseAllForHostAsync(
            PublishedSession session,
            int maximumPages = 100,
            CancellationToken cancellationToken = default)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (maximumPages < 1 || maximumPages > 1000) throw new ArgumentOutOfRangeException(nameof(maximumPages));
            var attempts = new List<HostJoinAttempt>();
            string cursor = null;
            // With maximumPages 3 and a cursor returned on all three pages, the loop ends and the
            // LimitExceeded failure below is returned.
            for (int page = 0; page < maximumPages; page++)
            {
                RendezvousClientResult<BrowseHostJoinAttemptsResponse> current = await BrowseForHostAsync(session, 100, cursor, cancellationToken).ConfigureAwait(false);
                // A failing page discards the pages already gathered and passes on its error,
                // message and retry delay.
                if (!current.IsSuccess || current.Value == null) return RendezvousClientResult.Failure<IReadOnlyList<HostJoinAttempt>>(current.Error, current.Message, current.RetryAfterSeconds);
                attempts.AddRange(current.Value.Items);
                cursor = current.Value.NextCursor;
                // A null or empty cursor marks the last page.
                if (string.IsNullOrEmpty(cursor)) return RendezvousClientResult.Success<IReadOnlyList<HostJoinAttempt>>(attempts.AsReadOnly());
            }
            // Reached only when every allowed page still returned a cursor.
            return RendezvousClientResult.Failure<IReadOnlyList<HostJoinAttempt>>(RendezvousErrorCode.LimitExceeded, $"Host invitation polling exceeded the configured {maximumPages}-page limit.");
        }

        public Task<RendezvousClientResult<ReportConnectionOutcomeResponse>> ReportOutcomeAsync(
            CreateJoinAttemptResponse attempt,
            RendezvousConnectionOutcome outcome,
            CancellationToken cancellationToken = default)
        {
            if (attempt == null) throw new ArgumentNullException(nameof(attempt));
            if (outcome == null) throw new ArgumentNullException(nameof(outcome));
            // Kinds that ContractValidation does not accept as reportable throw before any request
            // is made.
            if (!ContractValidation.IsReportableConnectionOutcome(outcome.Kind)) throw new ArgumentException("This outcome cannot be reported for an issued join attempt.", nameof(outcome));
            // Only the kind and a coarse elapsed band are sent, never the exact duration.
            var body = new ReportConnectionOutcomeRequest
            {
                Outcome = outcome.Kind,
                ElapsedBucket = RendezvousConnectionOutcome.BucketElapsed(outcome.Elapsed)
            };
            return _transport.SendSafeAsync<ReportConnectionOutcomeResponse>(() => HeaderJsonRequest(HttpMethod.Post, $"v1/join-attempts/{attempt.AttemptId}/outcome", ClientPunchCapabilityHeader, RequireHeaderValue(attempt.ClientPunchCapability, nameof(attempt)), body), cancellationToken);
        }

        private static HttpRequestMessage HeaderRequest(HttpMethod method, string uri, string header, string value)
        {
            var request = new HttpRequestMessage(method, uri);
            // TryAddWithoutValidation skips the header-value format checks, and its bool result is
            // not checked.
            request.Headers.TryAddWithoutValidation(header, value);
            return request;
        }

        private static HttpRequestMessage HeaderJsonRequest<T>(HttpMethod method, string uri, string header, string value, T body)
        {
            HttpRequestMessage request = RendezvousHttpTransport.JsonRequest(method, uri, body);
            request.Headers.TryAddWithoutValidation(header, value);
            return request;
        }

        /// <summary>
        /// Rejects null, empty and whitespace values, and the exception names the argument that
        /// carried the value.
        /// </summary>
        private static string RequireHeaderValue(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("The required capability is missing.", parameterName);
            return value;
        }
    }
}
