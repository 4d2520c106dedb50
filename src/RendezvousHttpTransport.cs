/*
 * Sends the client's HTTP calls and turns responses into result objects rather than exceptions.
 * SendSafeAsync retries transient service errors and transport failures up to MaximumSafeRetries
 * times with capped, jittered backoff, building a fresh request from the factory on each attempt.
 * OpenStreamAsync makes a single attempt and hands the open response to the caller. Both read
 * bodies under a 256 KiB cap and map error envelopes, or bare status codes, to error codes. Caller
 * cancellation escapes as an exception, while the per-request timeout becomes a failure result.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    internal sealed class RendezvousHttpTransport
    {
        private readonly HttpClient _httpClient;
        private readonly RendezvousClientOptions _options;
        private readonly IRendezvousDelay _delay;

        internal RendezvousHttpTransport(
            HttpClient httpClient, RendezvousClientOptions? options, IRendezvousDelay? delay)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            options ??= new RendezvousClientOptions();
            options.Validate();
            // Copies the validated values, so edits the caller makes to its options object
            // afterwards cannot skip Validate or change this transport.
            _options = new RendezvousClientOptions
            {
                MaximumSafeRetries = options.MaximumSafeRetries,
                RequestTimeout = options.RequestTimeout,
                InitialRetryDelay = options.InitialRetryDelay,
                MaximumRetryDelay = options.MaximumRetryDelay,
                JitterRatio = options.JitterRatio
            };
            _delay = delay ?? new SystemRendezvousDelay();
        }

        /// <summary>
        /// With MaximumSafeRetries = 2 there are at most three attempts: attempts 0 and 1 may
        /// retry, and attempt 2 returns whatever failure it gets.
        /// </summary>
        internal async Task<RendezvousClientResult<T>> SendSafeAsync<T>(
            Func<HttpRequestMessage> requestFactory, CancellationToken cancellationToken)
        {
            for (var attempt = 0; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each attempt gets its own timeout linked to the caller's token, disposed when
                // the iteration ends, so one slow attempt does not eat into the next one's budget.
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                requestTimeout.CancelAfter(_options.RequestTimeout);
                var requestCancellation = requestTimeout.Token;
                try
                {
                    // The factory is called on every attempt because HttpClient refuses to send
                    // the same request message twice.
                    using var request = requestFactory();
                    using var response = await _httpClient.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, requestCancellation).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        // A 204 answers bool calls with true without reading a body; every other
                        // success status goes through deserialization.
                        if (typeof(T) == typeof(bool) && response.StatusCode == HttpStatusCode.NoContent)
                        {
                            return RendezvousClientResult.Success((T)(object)true);
                        }
                        byte[] responseBody;
                        try
                        {
                            // An oversized success body is not retried; it returns InvalidResponse
                            // at once.
                            responseBody = await ReadBoundedAsync(
                                response.Content, requestCancellation).ConfigureAwait(false);
                        }
                        catch (InvalidDataException)
                        {
                            return RendezvousClientResult.Failure<T>(
                                RendezvousErrorCode.InvalidResponse, "The service returned an oversized success response.");
                        }
                        T? result;
                        try
                        {
                            result = JsonSerializer.Deserialize<T>(responseBody, ContractJson.Options);
                        }
                        catch (JsonException)
                        {
                            // A parse error falls through to the same null check as a literal JSON
                            // null.
                            result = default;
                        }
                        return result is null
                            ? RendezvousClientResult.Failure<T>(
                                RendezvousErrorCode.InvalidResponse, "The service returned an invalid success response.")
                            : RendezvousClientResult.Success(result);
                    }

                    // The error body is read under the attempt's timeout, so a stall here surfaces
                    // as a cancellation that the transient catch below handles.
                    var error = await ReadErrorAsync(response, requestCancellation).ConfigureAwait(false);
                    // A retry hint in the error body wins over the Retry-After header.
                    var retryAfter = error.RetryAfterSeconds ?? GetRetryAfterSeconds(response.Headers.RetryAfter);
                    // Only rate limiting, downstream failure and service unavailability retry; a
                    // 409 with no envelope, for example, maps to Conflict and returns immediately.
                    if (attempt < _options.MaximumSafeRetries && IsTransient(error.Code))
                    {
                        // The wait uses the caller's token rather than the attempt timeout, so the
                        // backoff is not cut short by that timeout, and caller cancellation throws
                        // out of the loop.
                        await _delay.DelayAsync(
                            GetRetryDelay(attempt, retryAfter), cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    // The retry hint is passed on so the caller can schedule its own retry after
                    // the attempts run out.
                    return RendezvousClientResult.Failure<T>(error.Code, error.Message, retryAfter);
                }
                catch (Exception exception) when (
                    IsTransientTransportFailure(exception, cancellationToken) &&
                    attempt < _options.MaximumSafeRetries)
                {
                    // No Retry-After is known for a transport failure, so plain exponential
                    // backoff applies; the loop then starts the next attempt.
                    await _delay.DelayAsync(GetRetryDelay(attempt, null), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (IsTransientTransportFailure(exception, cancellationToken))
                {
                    // Reached only when retries are exhausted; exceptions that fail the filter,
                    // including caller cancellation, propagate.
                    return RendezvousClientResult.Failure<T>(
                        RendezvousErrorCode.ServiceUnavailable,
                        "The Rendezvous service did not return a valid response.");
                }
            }
        }

        /// <summary>
        /// Makes one attempt with no retry; on success the caller owns the returned response and
        /// must dispose it. The linked timeout source is disposed when the method returns.
        /// </summary>
        internal async Task<RendezvousClientResult<HttpResponseMessage>> OpenStreamAsync(
            Func<HttpRequestMessage> requestFactory, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            requestTimeout.CancelAfter(_options.RequestTimeout);
            var requestCancellation = requestTimeout.Token;
            using var request = requestFactory();
            HttpResponseMessage? response = null;
            try
            {
                response = await _httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, requestCancellation).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var stream = response;
                    // Clearing the local hands ownership to the result, so the finally block does
                    // not dispose the open stream; error responses are still disposed there.
                    response = null;
                    return RendezvousClientResult.Success(stream);
                }
                var error = await ReadErrorAsync(response, requestCancellation).ConfigureAwait(false);
                return RendezvousClientResult.Failure<HttpResponseMessage>(
                    error.Code, error.Message, error.RetryAfterSeconds ?? GetRetryAfterSeconds(response.Headers.RetryAfter));
            }
            catch (Exception exception) when (IsTransientTransportFailure(exception, cancellationToken))
            {
                return RendezvousClientResult.Failure<HttpResponseMessage>(
                    RendezvousErrorCode.ServiceUnavailable, "The Rendezvous event stream could not be opened.");
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// Serializes the body as UTF-8 JSON using the contract options; a bearer header is added
        /// only when a credential is passed, and a blank one throws.
        /// </summary>
        internal static HttpRequestMessage JsonRequest<T>(
            HttpMethod method, string uri, T body, string? publisherCredential = null)
        {
            var request = new HttpRequestMessage(method, uri)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(body, ContractJson.Options),
                    Encoding.UTF8,
                    "application/json")
            };
            if (publisherCredential is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", RequireCredential(publisherCredential));
            }
            return request;
        }

        /// <summary>
        /// Rejects null, empty or whitespace credentials with ArgumentException and otherwise
        /// returns the value unchanged.
        /// </summary>
        internal static string RequireCredential(string credential)
        {
            if (string.IsNullOrWhiteSpace(credential))
            {
                throw new ArgumentException("A publisher credential is required.", nameof(credential));
            }
            return credential;
        }

        /// <summary>
        /// Falls back to a status-based error when the body is not JSON, is a JSON null, exceeds
        /// the size cap, or carries the None code. I/O errors and cancellation propagate to the
        /// caller's catch.
        /// </summary>
        private static async Task<ApiError> ReadErrorAsync(
            HttpResponseMessage response, CancellationToken cancellationToken)
        {
            try
            {
                var body = await ReadBoundedAsync(response.Content, cancellationToken).ConfigureAwait(false);
                var error = JsonSerializer.Deserialize<ApiError>(body, ContractJson.Options);
                return error is not null && error.Code != RendezvousErrorCode.None
                    ? error
                    : FallbackError(response.StatusCode);
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                return FallbackError(response.StatusCode);
            }
        }

        /// <summary>
        /// Copies in 8 KiB chunks and throws before writing a chunk that would push the total past
        /// 262,144 bytes: a body of exactly 262,144 bytes is accepted, and one more byte is
        /// rejected.
        /// </summary>
        private static async Task<byte[]> ReadBoundedAsync(
            HttpContent content, CancellationToken cancellationToken)
        {
            using var source = await content.ReadAsStreamAsync().ConfigureAwait(false);
            using var destination = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    return destination.ToArray();
                }
                if (destination.Length + read > 262144)
                {
                    throw new InvalidDataException("The service response exceeded the SDK limit.");
                }
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// With the defaults, attempt 0 waits 200 ms and attempt 1 waits 400 ms, while attempt 4
        /// would compute 3,200 ms and be capped at 2,000. A Retry-After of 5 s is capped to 2,000
        /// ms the same way.
        /// </summary>
        private TimeSpan GetRetryDelay(int attempt, int? retryAfterSeconds)
        {
            var baseDelay = retryAfterSeconds.HasValue
                ? TimeSpan.FromSeconds(Math.Max(0, retryAfterSeconds.Value))
                : TimeSpan.FromMilliseconds(
                    _options.InitialRetryDelay.TotalMilliseconds * Math.Pow(2, attempt));
            var bounded = Math.Min(baseDelay.TotalMilliseconds, _options.MaximumRetryDelay.TotalMilliseconds);
            // Zero jitter or a zero delay skips the random draw, so a Retry-After of 0 retries
            // immediately.
            if (_options.JitterRatio == 0 || bounded == 0)
            {
                return TimeSpan.FromMilliseconds(bounded);
            }
            var bytes = new byte[1];
            RandomNumberGenerator.Fill(bytes);
            // One random byte gives 256 evenly spaced points from 0 to 1 inclusive.
            var unitInterval = bytes[0] / 255d;
            var minimumFactor = 1 - _options.JitterRatio;
            // The factor spans 1 ± JitterRatio, so 400 ms becomes 320 to 480 ms at ratio 0.2. At
            // the 2,000 ms cap the outer Min clips upward jitter, leaving only shorter waits.
            var jitterFactor = minimumFactor + 2 * _options.JitterRatio * unitInterval;
            return TimeSpan.FromMilliseconds(
                Math.Min(bounded * jitterFactor, _options.MaximumRetryDelay.TotalMilliseconds));
        }

        private static bool IsTransient(RendezvousErrorCode code) =>
            code is RendezvousErrorCode.RateLimited or
            RendezvousErrorCode.DownstreamFailure or
            RendezvousErrorCode.ServiceUnavailable;

        /// <summary>
        /// A cancellation counts as transient only when the caller has not cancelled, which means
        /// the per-attempt timeout fired; TaskCanceledException derives from
        /// OperationCanceledException.
        /// </summary>
        private static bool IsTransientTransportFailure(
            Exception exception, CancellationToken callerCancellation) =>
            exception is HttpRequestException or IOException ||
            (exception is OperationCanceledException && !callerCancellation.IsCancellationRequested);

        /// <summary>
        /// Only the delta form is used, so an HTTP-date Retry-After yields null. Fractions round
        /// up, so 1.2 s becomes 2.
        /// </summary>
        private static int? GetRetryAfterSeconds(RetryConditionHeaderValue? retryAfter) =>
            retryAfter?.Delta is TimeSpan delta
                ? Math.Max(0, (int)Math.Ceiling(delta.TotalSeconds))
                : null;

        /// <summary>
        /// 401 maps to Unauthenticated and 403 to Unauthorized. 408, 502, 503 and 504 map to the
        /// retryable ServiceUnavailable, while unlisted statuses such as 500 become
        /// InvalidResponse, which is not retried.
        /// </summary>
        private static ApiError FallbackError(HttpStatusCode statusCode) => new()
        {
            Code = statusCode switch
            {
                HttpStatusCode.BadRequest => RendezvousErrorCode.Validation,
                HttpStatusCode.Unauthorized => RendezvousErrorCode.Unauthenticated,
                HttpStatusCode.Forbidden => RendezvousErrorCode.Unauthorized,
                HttpStatusCode.NotFound => RendezvousErrorCode.NotFound,
                HttpStatusCode.Conflict => RendezvousErrorCode.Conflict,
                HttpStatusCode.Gone => RendezvousErrorCode.Expired,
                HttpStatusCode.TooManyRequests => RendezvousErrorCode.RateLimited,
                HttpStatusCode.RequestTimeout => RendezvousErrorCode.ServiceUnavailable,
                HttpStatusCode.BadGateway => RendezvousErrorCode.ServiceUnavailable,
                HttpStatusCode.ServiceUnavailable => RendezvousErrorCode.ServiceUnavailable,
                HttpStatusCode.GatewayTimeout => RendezvousErrorCode.ServiceUnavailable,
                _ => RendezvousErrorCode.InvalidResponse
            },
            Message = "The service returned an error without a valid Rendezvous envelope."
        };
    }

    /// <summary>
    /// Copying the endpoint means later edits to the caller's object cannot change a body that
    /// retries will serialize again.
    /// </summary>
    internal static class RendezvousEndpoint
    {
        internal static NetworkEndpoint? Copy(NetworkEndpoint? endpoint) => endpoint is null
            ? null
            : new NetworkEndpoint
            {
                AddressFamily = endpoint.AddressFamily,
                Address = endpoint.Address,
                Port = endpoint.Port
            };
    }

    internal sealed class SystemRendezvousDelay : IRendezvousDelay
    {
        /// <summary>
        /// Cancellation during the wait throws from Task.Delay, ending any retry loop that awaits
        /// it.
        /// </summary>
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
            Task.Delay(delay, cancellationToken);
    }
}
