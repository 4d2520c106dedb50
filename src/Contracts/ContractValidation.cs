using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace DradeFen.Rendezvous.Contracts;

/// <summary>The bounds that the client and the service both check.</summary>
public static class ContractValidation
{
    private const int MaximumPlayers = 1024;
    private const int SecretLength = 43;
    private const int MaximumCursorLength = 256;
    private const int MaximumTextLength = 64;
    private const int MaximumMetadataEntries = 16;
    private const int MaximumMetadataValueLength = 256;

    /// <summary>
    /// A ticket, and a ticket digest, is unpadded Base64URL of 32 bytes: exactly 43 characters of
    /// <c>A–Z a–z 0–9 - _</c>.
    /// </summary>
    public static bool IsConnectionTicketValid(string? ticket)
    {
        if (ticket is null || ticket.Length != SecretLength) return false;
        foreach (char c in ticket)
        {
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')) return false;
        }
        return true;
    }

    /// <summary>A punch capability has the same form as a ticket.</summary>
    public static bool IsCapabilityValid(string? capability) => IsConnectionTicketValid(capability);

    /// <summary>The address parses as an IP of the stated family, and the port is 1 to 65535.</summary>
    public static bool IsNetworkEndpointValid(NetworkEndpoint? endpoint) =>
        endpoint is not null &&
        endpoint.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 &&
        IPAddress.TryParse(endpoint.Address, out IPAddress? address) &&
        address.AddressFamily == endpoint.AddressFamily &&
        endpoint.Port is >= 1 and <= 65535;

    /// <summary>1 to 256 printable ASCII characters without spaces.</summary>
    public static bool IsCursorValid(string? cursor) =>
        cursor is { Length: >= 1 and <= MaximumCursorLength } && IsPrintable(cursor, allowSpace: false);

    /// <summary>1 to 64 printable ASCII characters, not all spaces.</summary>
    public static bool IsBuildVersionValid(string? buildVersion) =>
        buildVersion is { Length: >= 1 and <= MaximumTextLength } &&
        !string.IsNullOrWhiteSpace(buildVersion) && IsPrintable(buildVersion, allowSpace: true);

    /// <summary>1 to 64 characters without control characters, not all white space.</summary>
    public static bool IsDisplayNameValid(string? displayName) =>
        displayName is { Length: >= 1 and <= MaximumTextLength } &&
        !string.IsNullOrWhiteSpace(displayName) && !HasControl(displayName);

    /// <summary>
    /// At most 16 entries; keys of 1 to 64 printable ASCII characters without spaces, values of at
    /// most 256 characters without control characters.
    /// </summary>
    public static bool IsMetadataValid(IReadOnlyDictionary<string, string>? metadata)
    {
        if (metadata is null || metadata.Count > MaximumMetadataEntries) return false;
        foreach (KeyValuePair<string, string> entry in metadata)
        {
            if (entry.Key is not { Length: >= 1 and <= MaximumTextLength } || !IsPrintable(entry.Key, allowSpace: false) ||
                entry.Value is null || entry.Value.Length > MaximumMetadataValueLength || HasControl(entry.Value))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>1 ≤ MaximumPlayers ≤ <see cref="MaximumPlayers"/> and 0 ≤ CurrentPlayers ≤ MaximumPlayers.</summary>
    public static bool IsCapacityValid(SessionCapacity? capacity) =>
        capacity is not null &&
        capacity.MaximumPlayers is >= 1 and <= MaximumPlayers &&
        capacity.CurrentPlayers >= 0 && capacity.CurrentPlayers <= capacity.MaximumPlayers;

    /// <summary>
    /// The kinds a player's coordinator completes an issued attempt with. Kinds mapped from a
    /// service error mean no attempt was issued, and host-side kinds are not the player's to report.
    /// </summary>
    public static bool IsReportableConnectionOutcome(ConnectionOutcomeKind kind) => kind is
        ConnectionOutcomeKind.Connected or
        ConnectionOutcomeKind.Cancelled or
        ConnectionOutcomeKind.Disposed or
        ConnectionOutcomeKind.ManagerStopped or
        ConnectionOutcomeKind.AuthorizationExpired or
        ConnectionOutcomeKind.PunchTimeout or
        ConnectionOutcomeKind.DirectTimeout or
        ConnectionOutcomeKind.SendFailed or
        ConnectionOutcomeKind.ConnectionRejected or
        ConnectionOutcomeKind.CoordinatorRejected;

    private static bool IsPrintable(string value, bool allowSpace)
    {
        foreach (char c in value)
        {
            if (c > '~' || c < (allowSpace ? ' ' : '!')) return false;
        }
        return true;
    }

    private static bool HasControl(string value)
    {
        foreach (char c in value)
        {
            if (char.IsControl(c)) return true;
        }
        return false;
    }
}
