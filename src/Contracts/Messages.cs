using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace DradeFen.Rendezvous.Contracts;

/// <summary>An IP endpoint as it travels on the wire.</summary>
public sealed class NetworkEndpoint
{
    /// <summary>The address family the address parses as.</summary>
    public AddressFamily AddressFamily { get; set; }

    /// <summary>The IP address in text form.</summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>The port, 1 to 65535.</summary>
    public int Port { get; set; }
}

/// <summary>The body of every non-2xx answer.</summary>
public sealed class ApiError
{
    /// <summary>The typed error.</summary>
    public RendezvousErrorCode Code { get; set; }

    /// <summary>A human-readable explanation.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Seconds to wait before retrying, when the service suggests it.</summary>
    public int? RetryAfterSeconds { get; set; }
}

/// <summary>How many players a session holds and may hold.</summary>
public sealed class SessionCapacity
{
    /// <summary>Players now in the session.</summary>
    public int CurrentPlayers { get; set; }

    /// <summary>Players the session admits.</summary>
    public int MaximumPlayers { get; set; }
}

/// <summary>Registers a hosted session (<c>POST v1/sessions</c>).</summary>
public sealed class RegisterSessionRequest
{
    public int ContractVersion { get; set; }
    /// <summary>A repeated key returns the registration it made.</summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public GameId GameId { get; set; }
    public EnvironmentId EnvironmentId { get; set; }
    public RegionId RegionId { get; set; }
    public uint ProtocolVersion { get; set; }
    public string BuildVersion { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public ListingVisibility Visibility { get; set; }
    public SessionCapacity Capacity { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();
    public NetworkEndpoint? DedicatedFallback { get; set; }
}

/// <summary>What a registration grants: the listing, its lease and the host's presence slot.</summary>
public sealed class RegisterSessionResponse
{
    public SessionListingId ListingId { get; set; }
    public LeaseId LeaseId { get; set; }
    public string LeaseToken { get; set; } = string.Empty;
    public MediationHandle HostPresenceHandle { get; set; }
    public string HostPresenceCapability { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public int LeaseRenewAfterSeconds { get; set; }
    public int HostPresenceRefreshAfterSeconds { get; set; }
}

/// <summary>Renews a listing's lease.</summary>
public sealed class RenewLeaseRequest
{
    public string LeaseToken { get; set; } = string.Empty;
}

/// <summary>The renewed lease's timing.</summary>
public sealed class RenewLeaseResponse
{
    public DateTimeOffset ExpiresAt { get; set; }
    public int RenewAfterSeconds { get; set; }
}

/// <summary>Replaces a listing's mutable fields.</summary>
public sealed class UpdateSessionRequest
{
    public int ContractVersion { get; set; }
    public string LeaseToken { get; set; } = string.Empty;
    public RegionId RegionId { get; set; }
    public uint ProtocolVersion { get; set; }
    public ListingVisibility Visibility { get; set; }
    public string BuildVersion { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public SessionCapacity Capacity { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();
    public NetworkEndpoint? DedicatedFallback { get; set; }
}

/// <summary>Takes a listing down.</summary>
public sealed class DeleteSessionRequest
{
    public string LeaseToken { get; set; } = string.Empty;
}

/// <summary>One browse page's filter; also the stream's filter.</summary>
public sealed class BrowseSessionsRequest
{
    public int ContractVersion { get; set; }
    public GameId GameId { get; set; }
    public EnvironmentId EnvironmentId { get; set; }
    public uint ProtocolVersion { get; set; }
    /// <summary>Every region when null.</summary>
    public RegionId? RegionId { get; set; }
    /// <summary>1 to 100.</summary>
    public int PageSize { get; set; }
    public bool ExcludeFull { get; set; }
    /// <summary>The previous page's <see cref="BrowseSessionsResponse.NextCursor"/>, or null for the first.</summary>
    public string? Cursor { get; set; }
}

/// <summary>A listing as players see it.</summary>
public sealed class SessionListing
{
    public int ContractVersion { get; set; }
    public SessionListingId ListingId { get; set; }
    public GameId GameId { get; set; }
    public EnvironmentId EnvironmentId { get; set; }
    public RegionId RegionId { get; set; }
    public uint ProtocolVersion { get; set; }
    public string BuildVersion { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public ListingVisibility Visibility { get; set; }
    public PublisherTrustMode PublisherTrustMode { get; set; }
    public SessionCapacity Capacity { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();
    public NetworkEndpoint? DedicatedFallback { get; set; }
}

/// <summary>One browse page.</summary>
public sealed class BrowseSessionsResponse
{
    public List<SessionListing> Items { get; set; } = new();
    /// <summary>Null or empty on the last page.</summary>
    public string? NextCursor { get; set; }
}

/// <summary>One resolved listing.</summary>
public sealed class GetSessionResponse
{
    public SessionListing Session { get; set; } = new();
}

/// <summary>One session stream event; <see cref="Cursor"/> resumes the stream after it.</summary>
public sealed class SessionStreamEvent
{
    public int ContractVersion { get; set; }
    public SessionStreamEventKind Kind { get; set; }
    public string Cursor { get; set; } = string.Empty;
    /// <summary>Set on <see cref="SessionStreamEventKind.Upsert"/> only.</summary>
    public SessionListing? Session { get; set; }
    /// <summary>Set on <see cref="SessionStreamEventKind.Remove"/> only.</summary>
    public SessionListingId? ListingId { get; set; }
}

/// <summary>Asks to join a listing.</summary>
public sealed class CreateJoinAttemptRequest
{
    public int ContractVersion { get; set; }
    /// <summary>A repeated key returns the attempt it made.</summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public GameId GameId { get; set; }
    public EnvironmentId EnvironmentId { get; set; }
    public SessionListingId ListingId { get; set; }
    public uint ProtocolVersion { get; set; }
}

/// <summary>The player's half of an issued attempt; it holds the ticket's digest, never the ticket.</summary>
public sealed class CreateJoinAttemptResponse
{
    public JoinAttemptId AttemptId { get; set; }
    public MediationHandle MediationHandle { get; set; }
    public string ClientPunchCapability { get; set; } = string.Empty;
    public string ConnectionTicketDigest { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public NetworkEndpoint? DedicatedFallback { get; set; }
}

/// <summary>The host's half of an issued attempt.</summary>
public sealed class HostJoinAttempt
{
    public JoinAttemptId AttemptId { get; set; }
    public MediationHandle MediationHandle { get; set; }
    public string HostPunchCapability { get; set; } = string.Empty;
    public string ConnectionTicketDigest { get; set; } = string.Empty;
    public bool IsCancelled { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>One page of the attempts addressed to a host's listing.</summary>
public sealed class BrowseHostJoinAttemptsResponse
{
    public List<HostJoinAttempt> Items { get; set; } = new();
    /// <summary>Null or empty on the last page.</summary>
    public string? NextCursor { get; set; }
}

/// <summary>Reports how an attempt ended: the kind and a coarse duration only.</summary>
public sealed class ReportConnectionOutcomeRequest
{
    public ConnectionOutcomeKind Outcome { get; set; }
    public ConnectionElapsedBucket ElapsedBucket { get; set; }
}

/// <summary>What the service recorded for an attempt.</summary>
public sealed class ReportConnectionOutcomeResponse
{
    public JoinAttemptId AttemptId { get; set; }
    public ConnectionOutcomeKind Outcome { get; set; }
}
