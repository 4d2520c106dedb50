using System;
using System.Text;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client;

/// <summary>Unencrypted direct-connection request carrying a ticket only to its issuing service.</summary>
public sealed class DirectConnectionRequest
{
    /// <summary>Gets or sets the stable attempt identifier.</summary>
    public JoinAttemptId AttemptId { get; set; }

    /// <summary>Gets or sets the one-time Base64URL connection ticket.</summary>
    public string ConnectionTicket { get; set; } = string.Empty;

    /// <inheritdoc />
    public override string ToString() => $"[DirectConnectionRequest {AttemptId}; ticket redacted]";
}

/// <summary>Codec and magic routing helper for the direct-connection request packet.</summary>
public static class DirectConnectionRequestCodec
{
    private static readonly byte[] Magic = "RVD1"u8.ToArray();
    private const int MagicLength = 4;
    private const int AttemptIdLength = 16;
    /// <summary>
    /// With the 4-byte magic and 16-byte id this gives 4 + 16 + 43 = 63 bytes.
    /// </summary>
    private const int TicketLength = 43;

    /// <summary>Total encoded packet length.</summary>
    public const int EncodedLength = MagicLength + AttemptIdLength + TicketLength;

    /// <summary>Determines whether data has the direct-connection request magic prefix.</summary>
    public static bool IsRendezvousRequest(ReadOnlySpan<byte> encoded) =>
        encoded.Length >= MagicLength && encoded[..MagicLength].SequenceEqual(Magic);

    /// <summary>Encodes the 63-byte direct-connection request packet.</summary>
    public static byte[] Encode(JoinAttemptId attemptId, string connectionTicket)
    {
        // A 43-character ticket matches the length of unpadded Base64URL for 32 bytes, so one
        // ASCII byte per character fills the field exactly.
        if (attemptId.Value == Guid.Empty || connectionTicket is null || connectionTicket.Length != TicketLength
            || !ContractValidation.IsConnectionTicketValid(connectionTicket))
            throw new ArgumentException("The direct connection request fields are invalid.");

        byte[] encoded = new byte[EncodedLength];
        Magic.CopyTo(encoded, 0);
        // Guid.TryWriteBytes uses the Guid's own byte order, and the Guid span constructor in
        // TryDecode reads it back in the same order.
        if (!attemptId.Value.TryWriteBytes(encoded.AsSpan(MagicLength, AttemptIdLength)))
            throw new InvalidOperationException("The join attempt identifier could not be encoded.");
        Encoding.ASCII.GetBytes(connectionTicket, 0, connectionTicket.Length, encoded, MagicLength + AttemptIdLength);
        return encoded;
    }

    /// <summary>Safely decodes the 63-byte direct-connection request packet without throwing for malformed data.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> encoded, out DirectConnectionRequest? request)
    {
        request = null;
        if (encoded.Length != EncodedLength || !encoded[..MagicLength].SequenceEqual(Magic)) return false;
        Guid attemptId = new(encoded.Slice(MagicLength, AttemptIdLength));
        if (attemptId == Guid.Empty) return false;
        // Non-ASCII bytes decode to '?', so the validity check below is what rejects them.
        string ticket = Encoding.ASCII.GetString(encoded[(MagicLength + AttemptIdLength)..]);
        if (!ContractValidation.IsConnectionTicketValid(ticket)) return false;
        request = new DirectConnectionRequest { AttemptId = new JoinAttemptId(attemptId), ConnectionTicket = ticket };
        return true;
    }
}
