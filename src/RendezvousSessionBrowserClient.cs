/*
 * Wraps the versioned session browser contract over one shared transport: BrowseAsync and GetAsync
 * build escaped relative query strings and send them, BrowseAllAsync calls BrowseAsync repeatedly,
 * following NextCursor, and StreamAsync opens a server-sent events response and yields validated
 * SessionStreamEvent results. Stream parsing is layered: SseLineReader turns raw bytes into UTF-8
 * lines, ReadEventAsync groups lines up to a blank line into one event and checks its envelope,
 * and StreamAsync turns exceptions into failure results. The only field is the transport, and each
 * stream enumeration owns and disposes its own response, stream and reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client;

/// <summary>Stateless .NET client for the versioned session browser HTTP and SSE contracts.</summary>
public sealed class RendezvousSessionBrowserClient : IRendezvousSessionBrowserClient
{
    internal const int CurrentContractVersion = 1;
    /// <summary>
    /// Enforced twice: per line in SseLineReader, and per event in ReadEventAsync as the summed
    /// UTF-8 bytes of its lines plus one per line terminator.
    /// </summary>
    private const int MaximumSseEventBytes = 32768;

    private readonly RendezvousHttpTransport _transport;

    public RendezvousSessionBrowserClient(
        HttpClient httpClient,
        RendezvousClientOptions? options = null,
        IRendezvousDelay? delay = null)
    {
        _transport = new RendezvousHttpTransport(httpClient, options, delay);
    }

    /// <inheritdoc />
    public Task<RendezvousClientResult<BrowseSessionsResponse>> BrowseAsync(
        BrowseSessionsRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // Every string value passes through Uri.EscapeDataString, and optional region and cursor
        // parameters are omitted entirely when null; excludeFull is lowercased so a true flag is
        // sent as "true" rather than bool.ToString's "True".
        string query = $"v1/sessions?contractVersion={request.ContractVersion}" +
            $"&gameId={Escape(request.GameId.Value)}&environmentId={Escape(request.EnvironmentId.Value)}" +
            $"&protocolVersion={request.ProtocolVersion}&pageSize={request.PageSize}" +
            $"&excludeFull={request.ExcludeFull.ToString().ToLowerInvariant()}" +
            (request.RegionId is null ? string.Empty : "&regionId=" + Escape(request.RegionId.Value.Value)) +
            (request.Cursor is null ? string.Empty : "&cursor=" + Escape(request.Cursor));
        // A factory is passed instead of a message, so the transport builds a fresh
        // HttpRequestMessage each time it sends one; a single message instance cannot be sent
        // twice by HttpClient.
        return _transport.SendSafeAsync<BrowseSessionsResponse>(
            () => new HttpRequestMessage(HttpMethod.Get, query),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<RendezvousClientResult<IReadOnlyList<SessionListing>>> BrowseAllAsync(
        BrowseSessionsRequest request,
        int maximumPages = 100,
        CancellationToken cancellationToken = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // The page limit is inclusive on both ends, 1 through 1000.
        if (maximumPages is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(maximumPages));
        List<SessionListing> items = [];
        // Starting from the caller's cursor lets a full browse resume partway through the listing.
        string? cursor = request.Cursor;
        for (int page = 0; page < maximumPages; page++)
        {
            // Each page gets a copy of the caller's request with only Cursor replaced, so the
            // caller's object is never mutated.
            BrowseSessionsRequest pageRequest = new()
            {
                ContractVersion = request.ContractVersion,
                GameId = request.GameId,
                EnvironmentId = request.EnvironmentId,
                ProtocolVersion = request.ProtocolVersion,
                RegionId = request.RegionId,
                PageSize = request.PageSize,
                ExcludeFull = request.ExcludeFull,
                Cursor = cursor,
            };
            RendezvousClientResult<BrowseSessionsResponse> result = await BrowseAsync(pageRequest, cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess || result.Value is null)
            {
                // A failure on any page forwards its error, message and retry delay, and the items
                // gathered from earlier pages are dropped.
                return RendezvousClientResult.Failure<IReadOnlyList<SessionListing>>(result.Error, result.Message, result.RetryAfterSeconds);
            }
            items.AddRange(result.Value.Items);
            cursor = result.Value.NextCursor;
            // A null or empty NextCursor ends paging; for example cursors "a", "b", then null
            // return the items of all three pages after three calls.
            if (string.IsNullOrEmpty(cursor)) return RendezvousClientResult.Success<IReadOnlyList<SessionListing>>(items.AsReadOnly());
        }
        // Reached only when every allowed page returned a further cursor, e.g. maximumPages 1 and
        // a first page that still has a NextCursor.
        return RendezvousClientResult.Failure<IReadOnlyList<SessionListing>>(RendezvousErrorCode.BrowsePageLimitExceeded, $"Browsing exceeded the configured {maximumPages}-page limit.");
    }

    /// <inheritdoc />
    public Task<RendezvousClientResult<GetSessionResponse>> GetAsync(
        SessionListingId listingId,
        GameId gameId,
        EnvironmentId environmentId,
        uint protocolVersion,
        CancellationToken cancellationToken = default)
    {
        // Unlike BrowseAsync, the contract version is always CurrentContractVersion, and listingId
        // is inserted through its string form without escaping.
        string query = $"v1/sessions/{listingId}?contractVersion={CurrentContractVersion}" +
            $"&gameId={Escape(gameId.Value)}&environmentId={Escape(environmentId.Value)}" +
            $"&protocolVersion={protocolVersion}";
        return _transport.SendSafeAsync<GetSessionResponse>(
            () => new HttpRequestMessage(HttpMethod.Get, query),
            cancellationToken);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<RendezvousClientResult<SessionStreamEvent>> StreamAsync(
        BrowseSessionsRequest request,
        string? streamCursor,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // Failures are captured into locals and yielded after the try, because C# does not allow
        // yield return inside a try block that has a catch clause.
        RendezvousClientResult<SessionStreamEvent> connectionError = default!;
        bool connectionFailed = false;
        HttpResponseMessage? response = null;
        Stream? stream = null;
        SseLineReader? reader = null;
        try
        {
            string query = $"v1/sessions/stream?contractVersion={request.ContractVersion}" +
                $"&gameId={Escape(request.GameId.Value)}&environmentId={Escape(request.EnvironmentId.Value)}" +
                $"&protocolVersion={request.ProtocolVersion}{(request.RegionId is null ? string.Empty : "&regionId=" + Escape(request.RegionId.Value.Value))}";
            RendezvousClientResult<HttpResponseMessage> opened = await _transport
                .OpenStreamAsync(() =>
                {
                    HttpRequestMessage message = new(HttpMethod.Get, query) { Headers = { Accept = { new("text/event-stream") } } };
                    // Last-Event-ID carries the caller's resume cursor, the same value an earlier
                    // event reported as its id and Cursor.
                    message.Headers.TryAddWithoutValidation("Last-Event-ID", streamCursor);
                    return message;
                }, cancellationToken).ConfigureAwait(false);
            if (!opened.IsSuccess || opened.Value is null)
            {
                connectionError = RendezvousClientResult.Failure<SessionStreamEvent>(opened.Error, opened.Message, opened.RetryAfterSeconds);
                connectionFailed = true;
            }
            else
            {
                response = opened.Value;
                stream = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false);
                reader = new SseLineReader(stream);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation surfaces to the enumerating caller as an exception; every other
            // exception while connecting becomes a TransportFailure result.
            throw;
        }
        catch
        {
            connectionError = RendezvousClientResult.Failure<SessionStreamEvent>(RendezvousErrorCode.TransportFailure, "The session stream transport failed.");
            connectionFailed = true;
        }
        using IDisposable? closeResponse = response;
        using Stream? closeStream = stream;
        using SseLineReader? closeReader = reader;
        // The using declarations above dispose reader, stream and response when enumeration
        // finishes or the consumer stops early; after a connection failure all three are null and
        // nothing is disposed.
        if (connectionFailed)
        {
            yield return connectionError;
            yield break;
        }

        // The loop also ends on end of stream, on a read exception and on the first invalid
        // envelope, so the sequence never continues past a failure result.
        while (!cancellationToken.IsCancellationRequested)
        {
            SseReadResult item;
            bool fail = false;
            bool ended = false;
            // reader is non-null here because connectionFailed is false only when the connection
            // branch assigned it.
            try { item = await ReadEventAsync(reader!, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                item = new SseReadResult(false, RendezvousClientResult.Failure<SessionStreamEvent>(
                    RendezvousErrorCode.TransportFailure,
                    "The session stream was interrupted."));
                fail = true;
            }
            // Clean end of stream yields nothing, a valid event is yielded and reading continues,
            // an invalid envelope is yielded and ends the sequence, and a read exception yields
            // TransportFailure and ends it.
            if (!fail && item.EndOfStream) ended = true;
            if (!fail && !ended) { yield return item.Result!; if (!item.Result!.IsSuccess) ended = true; }
            if (fail) yield return item.Result!;
            if (fail || ended) yield break;
        }
    }

    /// <summary>
    /// Reads lines until a blank line closes one event; only "event: ", "id: " and "data: "
    /// prefixes with exactly one space are kept, a repeated field overwrites the earlier value, and
    /// other lines count toward the size cap but are ignored.
    /// </summary>
    private static async Task<SseReadResult> ReadEventAsync(SseLineReader reader, CancellationToken cancellationToken)
    {
        string? eventName = null, id = null, data = null;
        int bytes = 0;
        while (true)
        {
            string? line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // End of stream between events is a clean End; end of stream after part of an event
            // has been read throws and becomes an interruption in StreamAsync.
            if (line is null)
            {
                if (eventName is not null || id is not null || data is not null)
                    throw new InvalidDataException("The final SSE event was incomplete.");
                return SseReadResult.End;
            }
            // The extra byte accounts for the stripped line terminator; for example "id: 5" adds 6
            // bytes.
            bytes += Encoding.UTF8.GetByteCount(line) + 1;
            if (bytes > MaximumSseEventBytes) throw new InvalidDataException("The SSE event exceeded the contract limit.");
            // The terminating blank line itself adds one byte before the loop exits.
            if (line.Length == 0) break;
            if (line.StartsWith("event: ", StringComparison.Ordinal)) eventName = line[7..];
            else if (line.StartsWith("id: ", StringComparison.Ordinal)) id = line[4..];
            else if (line.StartsWith("data: ", StringComparison.Ordinal)) data = line[6..];
        }

        // A blank line with no fields before it leaves data null and so yields an InvalidResponse
        // failure rather than being skipped.
        SessionStreamEvent? item;
        // A data field that is not a valid event body is an invalid envelope, not an interruption.
        try { item = data is null ? null : JsonSerializer.Deserialize<SessionStreamEvent>(data, ContractJson.Options); }
        catch (JsonException) { item = null; }
        // An event is accepted only if it parses, its Cursor equals the SSE id exactly, its event
        // name matches its Kind, and its shape is valid; for example "event: reset" carrying an
        // Upsert body fails.
        return item is null || !string.Equals(item.Cursor, id, StringComparison.Ordinal) || !string.Equals(eventName, EventName(item.Kind), StringComparison.Ordinal) || !IsValidShape(item)
            ? new SseReadResult(false, RendezvousClientResult.Failure<SessionStreamEvent>(RendezvousErrorCode.InvalidResponse, "The service returned an invalid event envelope."))
            : new SseReadResult(false, RendezvousClientResult.Success(item));
    }

    /// <summary>
    /// An unknown kind maps to the empty string, which an "event: " line with nothing after it
    /// would match, but IsValidShape still rejects such an event because it admits only the four
    /// named kinds.
    /// </summary>
    private static string EventName(SessionStreamEventKind kind) => kind switch
    {
        SessionStreamEventKind.Upsert => "session_upsert", SessionStreamEventKind.Remove => "session_remove",
        SessionStreamEventKind.Reset => "reset", SessionStreamEventKind.KeepAlive => "keepalive", _ => string.Empty,
    };

    /// <summary>
    /// Each kind must carry exactly its payload: Upsert a valid Session and no ListingId, Remove a
    /// non-empty ListingId and no Session, Reset and KeepAlive neither.
    /// </summary>
    private static bool IsValidShape(SessionStreamEvent item) =>
        item.ContractVersion == CurrentContractVersion &&
        !string.IsNullOrWhiteSpace(item.Cursor) && ContractValidation.IsCursorValid(item.Cursor) &&
        (item.Kind == SessionStreamEventKind.Upsert && item.Session is not null && IsValidListing(item.Session) && item.ListingId is null ||
         item.Kind == SessionStreamEventKind.Remove && item.Session is null && item.ListingId is not null && item.ListingId.Value.Value != Guid.Empty ||
         item.Kind is SessionStreamEventKind.Reset or SessionStreamEventKind.KeepAlive && item.Session is null && item.ListingId is null);

    /// <summary>
    /// Only public listings in the current contract version pass, and DedicatedFallback is checked
    /// only when present.
    /// </summary>
    private static bool IsValidListing(SessionListing listing) =>
        listing.ContractVersion == CurrentContractVersion &&
        listing.ListingId.Value != Guid.Empty &&
        !string.IsNullOrWhiteSpace(listing.GameId.Value) &&
        !string.IsNullOrWhiteSpace(listing.EnvironmentId.Value) &&
        !string.IsNullOrWhiteSpace(listing.RegionId.Value) &&
        listing.ProtocolVersion != 0 &&
        ContractValidation.IsBuildVersionValid(listing.BuildVersion) &&
        ContractValidation.IsDisplayNameValid(listing.DisplayName) &&
        listing.Visibility == ListingVisibility.Public &&
        Enum.IsDefined(typeof(PublisherTrustMode), listing.PublisherTrustMode) &&
        ContractValidation.IsCapacityValid(listing.Capacity) &&
        ContractValidation.IsMetadataValid(listing.Metadata) &&
        (listing.DedicatedFallback is null || ContractValidation.IsNetworkEndpointValid(listing.DedicatedFallback));

    /// <summary>
    /// A null value becomes an empty query value rather than throwing.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);

    /// <summary>
    /// End is the only instance with EndOfStream set, and it has a null Result; every other
    /// instance carries a Result.
    /// </summary>
    private sealed class SseReadResult
    {
        public static SseReadResult End { get; } = new(true, null);
        public SseReadResult(bool endOfStream, RendezvousClientResult<SessionStreamEvent>? result)
        {
            EndOfStream = endOfStream;
            Result = result;
        }
        public bool EndOfStream { get; }
        public RendezvousClientResult<SessionStreamEvent>? Result { get; }
    }

    /// <summary>
    /// Reads the source in 4096-byte chunks and splits on LF; bytes of an unfinished line stay in
    /// _line across reads, so one line may span several chunks.
    /// </summary>
    private sealed class SseLineReader : IDisposable
    {
        /// <summary>
        /// Emits no byte order mark and throws on invalid UTF-8, which StreamAsync then reports as
        /// an interrupted stream.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true);
        private readonly Stream _source;
        private readonly byte[] _buffer;
        private readonly MemoryStream _line;
        private int _offset;
        private int _count;

        public SseLineReader(Stream source)
        {
            _source = source;
            _buffer = new byte[4096];
            _line = new MemoryStream();
        }

        public async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // _offset and _count mark the unread window of _buffer; the window is refilled
                // only when it is empty.
                if (_offset >= _count)
                {
                    _count = await _source.ReadAsync(_buffer, cancellationToken).ConfigureAwait(false);
                    _offset = 0;
                    if (_count == 0)
                    {
                        // At end of stream a final line without LF is still returned; null is
                        // returned only when no bytes are pending.
                        return _line.Length == 0 ? null : TakeLine();
                    }
                }

                byte value = _buffer[_offset++];
                if (value == (byte)'\n') return TakeLine();
                // The check runs before writing, so a line may hold exactly MaximumSseEventBytes
                // bytes and the next byte throws; the LF is not counted.
                if (_line.Length >= MaximumSseEventBytes)
                {
                    throw new InvalidDataException("An SSE line exceeded the contract limit.");
                }

                _line.WriteByte(value);
            }
        }

        private string TakeLine()
        {
            byte[] bytes = _line.ToArray();
            _line.SetLength(0);
            // One trailing CR is dropped so CRLF and LF line endings decode the same.
            int length = bytes.Length > 0 && bytes[^1] == (byte)'\r' ? bytes.Length - 1 : bytes.Length;
            return Utf8.GetString(bytes, 0, length);
        }

        /// <summary>
        /// Only the line buffer is disposed; StreamAsync disposes the source stream separately.
        /// </summary>
        public void Dispose() => _line.Dispose();
    }
}
