using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using DradeFen.Rendezvous.Client;

namespace DradeFen.Rendezvous.Contracts;

/// <summary>
/// The token a peer sends the mediator with a NAT introduction request:
/// <c>RVP1.{role}.{handle}.{capability}</c>, 88 characters at most, well inside LiteNetLib's
/// 256-character token limit.
/// </summary>
public static class NatPunchRequestTokenCodec
{
    private const string Prefix = "RVP1";

    /// <summary>Encodes a punch request token.</summary>
    public static string Encode(NatPunchPeerRole role, MediationHandle handle, string capability)
    {
        if (!Enum.IsDefined(role) || handle.Value == Guid.Empty || !ContractValidation.IsCapabilityValid(capability))
            throw new ArgumentException("The NAT punch request fields are invalid.");
        return $"{Prefix}.{(int)role}.{handle.Value:N}.{capability}";
    }

    /// <summary>Decodes a punch request token without throwing for malformed input.</summary>
    public static bool TryDecode(string? token, out NatPunchPeerRole role, out MediationHandle handle, out string capability)
    {
        role = default;
        handle = default;
        capability = string.Empty;
        string[] parts = token?.Split('.') ?? Array.Empty<string>();
        if (parts.Length != 4 || parts[0] != Prefix ||
            !int.TryParse(parts[1], out int roleValue) || !Enum.IsDefined((NatPunchPeerRole)roleValue) ||
            !Guid.TryParseExact(parts[2], "N", out Guid value) || value == Guid.Empty ||
            !ContractValidation.IsCapabilityValid(parts[3]))
        {
            return false;
        }
        role = (NatPunchPeerRole)roleValue;
        handle = new MediationHandle(value);
        capability = parts[3];
        return true;
    }
}

/// <summary>
/// The token the mediator hands both peers with a NAT introduction: <c>RVI1.{attemptId}.{ticket}</c>,
/// 81 characters. The host holds only the ticket's digest, and the player only the digest until
/// the introduction, so each checks the ticket with <see cref="MatchesDigest"/>.
/// </summary>
public static class NatIntroductionTokenCodec
{
    private const string Prefix = "RVI1";

    /// <summary>Encodes an introduction token.</summary>
    public static string Encode(JoinAttemptId attemptId, string connectionTicket)
    {
        if (attemptId.Value == Guid.Empty || !ContractValidation.IsConnectionTicketValid(connectionTicket))
            throw new ArgumentException("The NAT introduction fields are invalid.");
        return $"{Prefix}.{attemptId.Value:N}.{connectionTicket}";
    }

    /// <summary>Decodes an introduction token into the attempt and ticket it carries, without throwing.</summary>
    public static bool TryDecode(string? token, out DirectConnectionRequest? introduction)
    {
        introduction = null;
        string[] parts = token?.Split('.') ?? Array.Empty<string>();
        if (parts.Length != 3 || parts[0] != Prefix ||
            !Guid.TryParseExact(parts[1], "N", out Guid attemptId) || attemptId == Guid.Empty ||
            !ContractValidation.IsConnectionTicketValid(parts[2]))
        {
            return false;
        }
        introduction = new DirectConnectionRequest { AttemptId = new JoinAttemptId(attemptId), ConnectionTicket = parts[2] };
        return true;
    }

    /// <summary>The digest of a ticket: unpadded Base64URL of SHA-256 over its ASCII bytes.</summary>
    public static string Digest(string connectionTicket)
    {
        if (!ContractValidation.IsConnectionTicketValid(connectionTicket))
            throw new ArgumentException("The connection ticket is invalid.", nameof(connectionTicket));
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(connectionTicket)));
    }

    /// <summary>Whether the ticket hashes to the digest, compared in fixed time; false for malformed input.</summary>
    public static bool MatchesDigest(string? connectionTicket, string? digest)
    {
        if (!ContractValidation.IsConnectionTicketValid(connectionTicket) || !ContractValidation.IsConnectionTicketValid(digest))
            return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Digest(connectionTicket!)), Encoding.ASCII.GetBytes(digest!));
    }
}
