// Stand-in for the Rendezvous service, for tests, the example and local tries: the HTTP API the
// library's clients call, with its state in memory, and the NAT mediator in the same process. It
// is not the real service: no persistence, one publisher credential, loopback only.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DradeFen.Rendezvous.StandIn;

/// <summary>
/// One running stand-in. Settings come from the command line: <c>--urls</c> (default
/// <c>http://127.0.0.1:5080</c>), <c>--mediatorPort</c> (UDP, default 5081),
/// <c>--publisherCredential</c> (default <c>dev-publisher-credential</c>) and
/// <c>--leaseSeconds</c> (default 60). Port 0 picks a free port.
/// </summary>
public sealed class RendezvousStandIn : IAsyncDisposable
{
    private const int ContractVersion = 1;
    private const int PresenceRefreshSeconds = 5;
    private const int AttemptSeconds = 30;
    private const int HeldEvents = 1024;
    private const string LeaseTokenHeader = "X-Rendezvous-Lease-Token";
    private const string ClientCapabilityHeader = "X-Rendezvous-Client-Punch-Capability";
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly Dictionary<SessionListingId, Listing> _listings = new();
    private readonly Dictionary<string, Listing> _registrationKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<JoinAttemptId, Attempt> _attempts = new();
    private readonly Dictionary<string, Attempt> _attemptKeys = new(StringComparer.Ordinal);
    private readonly List<StreamEntry> _events = new();
    private readonly List<Subscriber> _subscribers = new();
    private readonly byte[] _credential;
    private readonly int _leaseSeconds;
    private WebApplication _app = null!;
    private Mediator _mediator = null!;
    private Timer _sweeper = null!;
    private long _order;
    private long _head;

    private RendezvousStandIn(IConfiguration settings)
    {
        _credential = Encoding.UTF8.GetBytes(settings["publisherCredential"] ?? "dev-publisher-credential");
        _leaseSeconds = int.Parse(settings["leaseSeconds"] ?? "60");
        if (_leaseSeconds < 3) throw new ArgumentOutOfRangeException("leaseSeconds", "The lease is at least 3 seconds.");
    }

    /// <summary>The HTTP API's base address, ending with <c>/</c>.</summary>
    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The mediator's UDP endpoint.</summary>
    public IPEndPoint MediatorEndpoint => _mediator.Endpoint;

    /// <summary>Starts the HTTP API and the mediator with the given command-line settings.</summary>
    public static async Task<RendezvousStandIn> StartAsync(params string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var service = new RendezvousStandIn(builder.Configuration);
        service._app = builder.Build();
        service.MapRoutes(service._app);
        service._mediator = new Mediator(service, int.Parse(builder.Configuration["mediatorPort"] ?? "5081"));
        try
        {
            await service._app.StartAsync().ConfigureAwait(false);
        }
        catch
        {
            service._mediator.Dispose();
            throw;
        }
        service.BaseAddress = new Uri(service._app.Urls.First().TrimEnd('/') + "/");
        service._sweeper = new Timer(_ => service.Sweep(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        return service;
    }

    /// <summary>Waits until the process is asked to stop (Ctrl+C).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await _sweeper.DisposeAsync().ConfigureAwait(false);
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        _mediator.Dispose();
    }

    private void MapRoutes(WebApplication app)
    {
        app.MapPost("/v1/sessions", RegisterAsync);
        app.MapGet("/v1/sessions", Browse);
        app.MapGet("/v1/sessions/stream", StreamAsync);
        app.MapGet("/v1/sessions/{listingId:guid}", Get);
        app.MapPost("/v1/sessions/{listingId:guid}/renew", RenewAsync);
        app.MapPut("/v1/sessions/{listingId:guid}", UpdateAsync);
        app.MapDelete("/v1/sessions/{listingId:guid}", DeregisterAsync);
        app.MapGet("/v1/sessions/{listingId:guid}/join-attempts", BrowseForHost);
        app.MapPost("/v1/join-attempts", CreateAttemptAsync);
        app.MapDelete("/v1/join-attempts/{attemptId:guid}", CancelAttempt);
        app.MapPost("/v1/join-attempts/{attemptId:guid}/outcome", ReportOutcomeAsync);
    }

    // ---- Publisher routes -------------------------------------------------------------------

    private async Task<IResult> RegisterAsync(HttpRequest http)
    {
        var request = await ReadAsync<RegisterSessionRequest>(http).ConfigureAwait(false);
        if (Authenticate(http) is { } refused) return refused;
        if (request is null || request.ContractVersion != ContractVersion || !IsValidListing(
                request.GameId.Value, request.EnvironmentId.Value, request.RegionId.Value, request.ProtocolVersion, request.Visibility,
                request.BuildVersion, request.DisplayName, request.Capacity, request.Metadata, request.DedicatedFallback))
            return Error(RendezvousErrorCode.Validation);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (!string.IsNullOrEmpty(request.IdempotencyKey) && _registrationKeys.TryGetValue(request.IdempotencyKey, out var earlier))
                return Results.Json(Registration(earlier), ContractJson.Options);
            var listing = new Listing
            {
                LeaseId = new LeaseId(Guid.NewGuid()),
                LeaseToken = NewSecret(),
                PresenceHandle = new MediationHandle(Guid.NewGuid()),
                PresenceCapability = NewSecret(),
                ExpiresAt = now.AddSeconds(_leaseSeconds),
                LastPresence = now,
                Order = ++_order,
                View = new SessionListing
                {
                    ContractVersion = ContractVersion,
                    ListingId = new SessionListingId(Guid.NewGuid()),
                    GameId = request.GameId,
                    EnvironmentId = request.EnvironmentId,
                    PublisherTrustMode = PublisherTrustMode.PublisherCredential,
                },
            };
            listing.View = WithFields(listing.View, request.RegionId, request.ProtocolVersion, request.Visibility, request.BuildVersion,
                request.DisplayName, request.Capacity, request.Metadata, request.DedicatedFallback);
            _listings.Add(listing.View.ListingId, listing);
            if (!string.IsNullOrEmpty(request.IdempotencyKey)) _registrationKeys[request.IdempotencyKey] = listing;
            Announce(listing, now);
            return Results.Json(Registration(listing), ContractJson.Options);
        }
    }

    private async Task<IResult> RenewAsync(HttpRequest http, Guid listingId)
    {
        var request = await ReadAsync<RenewLeaseRequest>(http).ConfigureAwait(false);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (CheckLease(http, listingId, request?.LeaseToken, now, out var listing) is { } refused) return refused;
            listing.ExpiresAt = now.AddSeconds(_leaseSeconds);
            return Results.Json(new RenewLeaseResponse { ExpiresAt = listing.ExpiresAt, RenewAfterSeconds = _leaseSeconds / 3 }, ContractJson.Options);
        }
    }

    private async Task<IResult> UpdateAsync(HttpRequest http, Guid listingId)
    {
        var request = await ReadAsync<UpdateSessionRequest>(http).ConfigureAwait(false);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (CheckLease(http, listingId, request?.LeaseToken, now, out var listing) is { } refused) return refused;
            if (request!.ContractVersion != ContractVersion || !IsValidListing(
                    listing.View.GameId.Value, listing.View.EnvironmentId.Value, request.RegionId.Value, request.ProtocolVersion, request.Visibility,
                    request.BuildVersion, request.DisplayName, request.Capacity, request.Metadata, request.DedicatedFallback))
                return Error(RendezvousErrorCode.Validation);
            // A new view object, so events already logged keep the listing as it was.
            listing.View = WithFields(listing.View, request.RegionId, request.ProtocolVersion, request.Visibility, request.BuildVersion,
                request.DisplayName, request.Capacity, request.Metadata, request.DedicatedFallback);
            Announce(listing, now);
            return Results.NoContent();
        }
    }

    private async Task<IResult> DeregisterAsync(HttpRequest http, Guid listingId)
    {
        var request = await ReadAsync<DeleteSessionRequest>(http).ConfigureAwait(false);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (CheckLease(http, listingId, request?.LeaseToken, now, out var listing) is { } refused) return refused;
            listing.Removed = true;
            Announce(listing, now);
            return Results.NoContent();
        }
    }

    private IResult BrowseForHost(HttpRequest http, Guid listingId)
    {
        var query = http.Query;
        if (query["contractVersion"] != "1" || !TryPageSize(query["pageSize"], out int pageSize) ||
            !TryCursor(query["cursor"], out long after))
            return Error(RendezvousErrorCode.Validation);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (CheckLease(http, listingId, http.Headers[LeaseTokenHeader], now, out var listing, bearer: false) is { } refused) return refused;
            var live = _attempts.Values
                .Where(a => a.ListingId == listing.View.ListingId && a.ExpiresAt > now && a.Order > after)
                .OrderBy(a => a.Order).Take(pageSize + 1).ToList();
            var page = live.Take(pageSize).ToList();
            return Results.Json(new BrowseHostJoinAttemptsResponse
            {
                Items = page.Select(a => new HostJoinAttempt
                {
                    AttemptId = a.Id,
                    MediationHandle = a.Handle,
                    HostPunchCapability = a.HostCapability,
                    ConnectionTicketDigest = NatIntroductionTokenCodec.Digest(a.Ticket),
                    IsCancelled = a.Cancelled,
                    ExpiresAt = a.ExpiresAt,
                }).ToList(),
                NextCursor = live.Count > pageSize ? page[^1].Order.ToString() : null,
            }, ContractJson.Options);
        }
    }

    // ---- Player routes ----------------------------------------------------------------------

    private IResult Browse(HttpRequest http)
    {
        var query = http.Query;
        if (!TryFilter(http, out var filter) || !TryPageSize(query["pageSize"], out int pageSize) ||
            !bool.TryParse(query["excludeFull"], out bool excludeFull) || !TryCursor(query["cursor"], out long after))
            return Error(RendezvousErrorCode.Validation);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var matching = _listings.Values
                .Where(l => l.Order > after && IsVisible(l, now) && filter.Matches(l.View) &&
                    !(excludeFull && l.View.Capacity.CurrentPlayers >= l.View.Capacity.MaximumPlayers))
                .OrderBy(l => l.Order).Take(pageSize + 1).ToList();
            var page = matching.Take(pageSize).ToList();
            return Results.Json(new BrowseSessionsResponse
            {
                Items = page.Select(l => l.View).ToList(),
                NextCursor = matching.Count > pageSize ? page[^1].Order.ToString() : null,
            }, ContractJson.Options);
        }
    }

    private IResult Get(HttpRequest http, Guid listingId)
    {
        if (!TryFilter(http, out var filter) || filter.RegionId is not null) return Error(RendezvousErrorCode.Validation);
        lock (_gate)
        {
            // A private listing is found too: the caller knows its whole triple.
            return _listings.TryGetValue(new SessionListingId(listingId), out var listing) &&
                   !listing.Removed && listing.ExpiresAt > DateTimeOffset.UtcNow && filter.Matches(listing.View)
                ? Results.Json(new GetSessionResponse { Session = listing.View }, ContractJson.Options)
                : Error(RendezvousErrorCode.NotFound);
        }
    }

    private async Task StreamAsync(HttpContext context)
    {
        if (!TryFilter(context.Request, out var filter))
        {
            await Error(RendezvousErrorCode.Validation).ExecuteAsync(context).ConfigureAwait(false);
            return;
        }
        var subscriber = new Subscriber(filter);
        lock (_gate)
        {
            string? lastEventId = context.Request.Headers["Last-Event-ID"];
            long firstHeld = _events.Count > 0 ? _events[0].Sequence : _head + 1;
            if (long.TryParse(lastEventId, out long last) && last >= firstHeld - 1 && last <= _head)
            {
                foreach (var entry in _events.Where(e => e.Sequence > last)) subscriber.Offer(entry);
            }
            else
            {
                // The cursor is unknown or no longer held: start over from the current set.
                var now = DateTimeOffset.UtcNow;
                subscriber.Send(Event(SessionStreamEventKind.Reset, _head));
                foreach (var listing in _listings.Values.Where(l => IsVisible(l, now)).OrderBy(l => l.Order))
                    subscriber.Offer(new StreamEntry(_head, SessionStreamEventKind.Upsert, listing.View));
            }
            _subscribers.Add(subscriber);
        }
        var response = context.Response;
        var stopping = context.RequestAborted;
        response.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        try
        {
            await response.StartAsync(stopping).ConfigureAwait(false);
            while (!stopping.IsCancellationRequested)
            {
                while (subscriber.Events.Reader.TryRead(out var item))
                {
                    string name = item.Kind switch
                    {
                        SessionStreamEventKind.Upsert => "session_upsert",
                        SessionStreamEventKind.Remove => "session_remove",
                        SessionStreamEventKind.Reset => "reset",
                        _ => "keepalive",
                    };
                    await response.WriteAsync(
                        $"event: {name}\nid: {item.Cursor}\ndata: {JsonSerializer.Serialize(item, ContractJson.Options)}\n\n", stopping).ConfigureAwait(false);
                }
                await response.Body.FlushAsync(stopping).ConfigureAwait(false);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                wait.CancelAfter(KeepAliveInterval);
                try
                {
                    await subscriber.Events.Reader.WaitToReadAsync(wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
                {
                    lock (_gate) subscriber.Send(Event(SessionStreamEventKind.KeepAlive, _head));
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        finally
        {
            lock (_gate) _subscribers.Remove(subscriber);
        }
    }

    private async Task<IResult> CreateAttemptAsync(HttpRequest http)
    {
        var request = await ReadAsync<CreateJoinAttemptRequest>(http).ConfigureAwait(false);
        if (request is null || request.ContractVersion != ContractVersion || request.ListingId.Value == Guid.Empty ||
            string.IsNullOrWhiteSpace(request.GameId.Value) || string.IsNullOrWhiteSpace(request.EnvironmentId.Value))
            return Error(RendezvousErrorCode.Validation);
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (!string.IsNullOrEmpty(request.IdempotencyKey) && _attemptKeys.TryGetValue(request.IdempotencyKey, out var earlier))
                return Results.Json(PlayerView(earlier), ContractJson.Options);
            if (!_listings.TryGetValue(request.ListingId, out var listing) || listing.Removed ||
                listing.View.GameId != request.GameId || listing.View.EnvironmentId != request.EnvironmentId)
                return Error(RendezvousErrorCode.SessionNotFound);
            if (listing.ExpiresAt <= now) return Error(RendezvousErrorCode.SessionExpired);
            if (listing.View.ProtocolVersion != request.ProtocolVersion) return Error(RendezvousErrorCode.ProtocolMismatch);
            if (listing.View.Capacity.CurrentPlayers >= listing.View.Capacity.MaximumPlayers) return Error(RendezvousErrorCode.SessionFull);
            if (now - listing.LastPresence > TimeSpan.FromSeconds(3 * PresenceRefreshSeconds)) return Error(RendezvousErrorCode.HostUnavailable);
            var attempt = new Attempt
            {
                Id = new JoinAttemptId(Guid.NewGuid()),
                ListingId = request.ListingId,
                Handle = new MediationHandle(Guid.NewGuid()),
                Ticket = NewSecret(),
                ClientCapability = NewSecret(),
                HostCapability = NewSecret(),
                ExpiresAt = now.AddSeconds(AttemptSeconds),
                DedicatedFallback = listing.View.DedicatedFallback,
                Order = ++_order,
            };
            _attempts.Add(attempt.Id, attempt);
            if (!string.IsNullOrEmpty(request.IdempotencyKey)) _attemptKeys[request.IdempotencyKey] = attempt;
            return Results.Json(PlayerView(attempt), ContractJson.Options);
        }
    }

    private IResult CancelAttempt(HttpRequest http, Guid attemptId)
    {
        lock (_gate)
        {
            if (CheckAttempt(http, attemptId, out var attempt) is { } refused) return refused;
            attempt.Cancelled = true;
            return Results.NoContent();
        }
    }

    private async Task<IResult> ReportOutcomeAsync(HttpRequest http, Guid attemptId)
    {
        var request = await ReadAsync<ReportConnectionOutcomeRequest>(http).ConfigureAwait(false);
        lock (_gate)
        {
            if (CheckAttempt(http, attemptId, out var attempt) is { } refused) return refused;
            if (request is null || !ContractValidation.IsReportableConnectionOutcome(request.Outcome) ||
                !Enum.IsDefined(request.ElapsedBucket))
                return Error(RendezvousErrorCode.Validation);
            if (attempt.Outcome is not null) return Error(RendezvousErrorCode.Conflict);
            attempt.Outcome = request.Outcome;
            return Results.Json(new ReportConnectionOutcomeResponse { AttemptId = attempt.Id, Outcome = request.Outcome }, ContractJson.Options);
        }
    }

    // ---- Mediator ---------------------------------------------------------------------------

    /// <summary>
    /// Takes one introduction request. A listing's presence is noted; an attempt's side is
    /// remembered, and once both sides have asked, the introduction to send is returned.
    /// </summary>
    internal (IPEndPoint Host, IPEndPoint Client, string Token)? OnPunchRequest(
        NatPunchPeerRole role, MediationHandle handle, string capability, IPEndPoint observed)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (role == NatPunchPeerRole.Listing)
            {
                var listing = _listings.Values.FirstOrDefault(l => l.PresenceHandle == handle);
                if (listing is not null && !listing.Removed && listing.ExpiresAt > now && SecretEquals(listing.PresenceCapability, capability))
                    listing.LastPresence = now;
                return null;
            }
            var attempt = _attempts.Values.FirstOrDefault(a => a.Handle == handle);
            if (attempt is null || attempt.Cancelled || attempt.ExpiresAt <= now ||
                !SecretEquals(role == NatPunchPeerRole.Host ? attempt.HostCapability : attempt.ClientCapability, capability))
                return null;
            if (role == NatPunchPeerRole.Host) attempt.HostEndpoint = observed;
            else attempt.ClientEndpoint = observed;
            return attempt.HostEndpoint is null || attempt.ClientEndpoint is null
                ? null
                : (attempt.HostEndpoint, attempt.ClientEndpoint, NatIntroductionTokenCodec.Encode(attempt.Id, attempt.Ticket));
        }
    }

    // ---- Rules ------------------------------------------------------------------------------

    private static bool IsVisible(Listing listing, DateTimeOffset now) =>
        !listing.Removed && listing.ExpiresAt > now && listing.View.Visibility == ListingVisibility.Public;

    /// <summary>Logs and sends the listing's change: an upsert while it is visible, else one remove.</summary>
    private void Announce(Listing listing, DateTimeOffset now)
    {
        bool visible = IsVisible(listing, now);
        if (!visible && !listing.Announced) return;
        listing.Announced = visible;
        var entry = new StreamEntry(++_head, visible ? SessionStreamEventKind.Upsert : SessionStreamEventKind.Remove, listing.View);
        _events.Add(entry);
        if (_events.Count > HeldEvents) _events.RemoveAt(0);
        foreach (var subscriber in _subscribers) subscriber.Offer(entry);
    }

    /// <summary>Lapsed listings leave the stream within a second.</summary>
    private void Sweep()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var listing in _listings.Values.Where(l => l.Announced && !IsVisible(l, now)).ToList()) Announce(listing, now);
        }
    }

    private IResult? Authenticate(HttpRequest http)
    {
        string? header = http.Headers.Authorization;
        if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return Error(RendezvousErrorCode.Unauthenticated);
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header[7..]), _credential)
            ? null
            : Error(RendezvousErrorCode.Unauthorized);
    }

    private IResult? CheckLease(HttpRequest http, Guid listingId, string? leaseToken, DateTimeOffset now, out Listing listing, bool bearer = true)
    {
        listing = null!;
        if (bearer && Authenticate(http) is { } refused) return refused;
        if (string.IsNullOrEmpty(leaseToken)) return Error(bearer ? RendezvousErrorCode.Validation : RendezvousErrorCode.Unauthenticated);
        if (!_listings.TryGetValue(new SessionListingId(listingId), out listing!) || listing.Removed) return Error(RendezvousErrorCode.NotFound);
        if (!SecretEquals(listing.LeaseToken, leaseToken)) return Error(bearer ? RendezvousErrorCode.LeaseConflict : RendezvousErrorCode.Unauthorized);
        return listing.ExpiresAt <= now ? Error(RendezvousErrorCode.LeaseExpired) : null;
    }

    private IResult? CheckAttempt(HttpRequest http, Guid attemptId, out Attempt attempt)
    {
        string? capability = http.Headers[ClientCapabilityHeader];
        if (!_attempts.TryGetValue(new JoinAttemptId(attemptId), out attempt!)) return Error(RendezvousErrorCode.NotFound);
        if (string.IsNullOrEmpty(capability)) return Error(RendezvousErrorCode.Unauthenticated);
        return SecretEquals(attempt.ClientCapability, capability) ? null : Error(RendezvousErrorCode.Unauthorized);
    }

    private static bool IsValidListing(
        string gameId, string environmentId, string regionId, uint protocolVersion, ListingVisibility visibility,
        string buildVersion, string displayName, SessionCapacity capacity, Dictionary<string, string> metadata, NetworkEndpoint? fallback) =>
        !string.IsNullOrWhiteSpace(gameId) && !string.IsNullOrWhiteSpace(environmentId) && !string.IsNullOrWhiteSpace(regionId) &&
        protocolVersion != 0 && Enum.IsDefined(visibility) &&
        ContractValidation.IsBuildVersionValid(buildVersion) && ContractValidation.IsDisplayNameValid(displayName) &&
        ContractValidation.IsCapacityValid(capacity) && ContractValidation.IsMetadataValid(metadata) &&
        (fallback is null || ContractValidation.IsNetworkEndpointValid(fallback));

    private static SessionListing WithFields(
        SessionListing current, RegionId regionId, uint protocolVersion, ListingVisibility visibility, string buildVersion,
        string displayName, SessionCapacity capacity, Dictionary<string, string> metadata, NetworkEndpoint? fallback) => new()
    {
        ContractVersion = current.ContractVersion,
        ListingId = current.ListingId,
        GameId = current.GameId,
        EnvironmentId = current.EnvironmentId,
        PublisherTrustMode = current.PublisherTrustMode,
        RegionId = regionId,
        ProtocolVersion = protocolVersion,
        Visibility = visibility,
        BuildVersion = buildVersion,
        DisplayName = displayName,
        Capacity = new SessionCapacity { CurrentPlayers = capacity.CurrentPlayers, MaximumPlayers = capacity.MaximumPlayers },
        Metadata = new Dictionary<string, string>(metadata, StringComparer.Ordinal),
        DedicatedFallback = fallback,
    };

    private RegisterSessionResponse Registration(Listing listing) => new()
    {
        ListingId = listing.View.ListingId,
        LeaseId = listing.LeaseId,
        LeaseToken = listing.LeaseToken,
        HostPresenceHandle = listing.PresenceHandle,
        HostPresenceCapability = listing.PresenceCapability,
        ExpiresAt = listing.ExpiresAt,
        LeaseRenewAfterSeconds = _leaseSeconds / 3,
        HostPresenceRefreshAfterSeconds = PresenceRefreshSeconds,
    };

    /// <summary>The player gets the ticket's digest only; the ticket travels in the introduction.</summary>
    private static CreateJoinAttemptResponse PlayerView(Attempt attempt) => new()
    {
        AttemptId = attempt.Id,
        MediationHandle = attempt.Handle,
        ClientPunchCapability = attempt.ClientCapability,
        ConnectionTicketDigest = NatIntroductionTokenCodec.Digest(attempt.Ticket),
        ExpiresAt = attempt.ExpiresAt,
        DedicatedFallback = attempt.DedicatedFallback,
    };

    private static bool TryFilter(HttpRequest http, out Filter filter)
    {
        var query = http.Query;
        string? region = query["regionId"];
        filter = new Filter(new GameId(query["gameId"]!), new EnvironmentId(query["environmentId"]!), 0,
            region is null ? null : new RegionId(region));
        if (query["contractVersion"] != "1" || string.IsNullOrWhiteSpace(filter.GameId.Value) ||
            string.IsNullOrWhiteSpace(filter.EnvironmentId.Value) || !uint.TryParse(query["protocolVersion"], out uint protocol))
            return false;
        filter = filter with { ProtocolVersion = protocol };
        return true;
    }

    private static bool TryPageSize(string? value, out int pageSize) =>
        int.TryParse(value, out pageSize) && pageSize is >= 1 and <= 100;

    /// <summary>Page cursors are the order of the last item returned; no cursor starts at the top.</summary>
    private static bool TryCursor(string? value, out long after)
    {
        after = 0;
        return value is null || ContractValidation.IsCursorValid(value) && long.TryParse(value, out after) && after >= 0;
    }

    private static async Task<T?> ReadAsync<T>(HttpRequest http) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(http.Body, ContractJson.Options).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Error(RendezvousErrorCode code) => Results.Json(
        new ApiError { Code = code, Message = code.ToString() },
        ContractJson.Options,
        statusCode: code switch
        {
            RendezvousErrorCode.Validation => StatusCodes.Status400BadRequest,
            RendezvousErrorCode.Unauthenticated => StatusCodes.Status401Unauthorized,
            RendezvousErrorCode.Unauthorized => StatusCodes.Status403Forbidden,
            RendezvousErrorCode.NotFound or RendezvousErrorCode.SessionNotFound => StatusCodes.Status404NotFound,
            RendezvousErrorCode.LeaseExpired or RendezvousErrorCode.SessionExpired => StatusCodes.Status410Gone,
            _ => StatusCodes.Status409Conflict,
        });

    private static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static bool SecretEquals(string expected, string? presented) =>
        presented is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(presented));

    private static SessionStreamEvent Event(SessionStreamEventKind kind, long cursor) =>
        new() { ContractVersion = ContractVersion, Kind = kind, Cursor = cursor.ToString() };

    private sealed class Listing
    {
        public SessionListing View = null!;
        public LeaseId LeaseId;
        public string LeaseToken = string.Empty;
        public MediationHandle PresenceHandle;
        public string PresenceCapability = string.Empty;
        public DateTimeOffset ExpiresAt;
        public DateTimeOffset LastPresence;
        public long Order;
        public bool Removed;
        /// <summary>Whether the stream last showed it (its last event was an upsert).</summary>
        public bool Announced;
    }

    private sealed class Attempt
    {
        public JoinAttemptId Id;
        public SessionListingId ListingId;
        public MediationHandle Handle;
        public string Ticket = string.Empty;
        public string ClientCapability = string.Empty;
        public string HostCapability = string.Empty;
        public DateTimeOffset ExpiresAt;
        public NetworkEndpoint? DedicatedFallback;
        public long Order;
        public bool Cancelled;
        public ConnectionOutcomeKind? Outcome;
        public IPEndPoint? HostEndpoint;
        public IPEndPoint? ClientEndpoint;
    }

    private sealed record Filter(GameId GameId, EnvironmentId EnvironmentId, uint ProtocolVersion, RegionId? RegionId)
    {
        public bool Matches(SessionListing listing) =>
            listing.GameId == GameId && listing.EnvironmentId == EnvironmentId && listing.ProtocolVersion == ProtocolVersion &&
            (RegionId is null || listing.RegionId == RegionId);
    }

    /// <summary>One logged change; the listing as it was then.</summary>
    private sealed record StreamEntry(long Sequence, SessionStreamEventKind Kind, SessionListing Listing);

    private sealed class Subscriber
    {
        public Subscriber(Filter filter) => Filter = filter;

        public Filter Filter { get; }
        public Channel<SessionStreamEvent> Events { get; } = Channel.CreateUnbounded<SessionStreamEvent>();

        public void Offer(StreamEntry entry)
        {
            if (!Filter.Matches(entry.Listing)) return;
            var item = Event(entry.Kind, entry.Sequence);
            if (entry.Kind == SessionStreamEventKind.Upsert) item.Session = entry.Listing;
            else item.ListingId = entry.Listing.ListingId;
            Send(item);
        }

        public void Send(SessionStreamEvent item) => Events.Writer.TryWrite(item);
    }
}
