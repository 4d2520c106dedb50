/*
 * Tests the one-time connection-ticket store, the fixed-size direct-connection packet, the two NAT
 * token codecs and the ticket digest. NewTicket makes each ticket from 32 random bytes in unpadded
 * base64url, which is 43 characters. The validator tests take their time from FakeClock instead of
 * the wall clock, so time moves only when a test sets UtcNow. Each codec test encodes, decodes
 * back to equal values, then checks that altered input is refused rather than partly decoded.
 */
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using DradeFen.Rendezvous.Client;
using DradeFen.Rendezvous.Contracts;
using Xunit;

namespace DradeFen.Rendezvous.Client.Tests;

/// <summary>J18 and J19: one-time tickets, the direct-connection packet and the NAT tokens.</summary>
public class TicketTests
{
    internal static string NewTicket() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private sealed class FakeClock : IConnectionTicketClock
    {
        public DateTimeOffset UtcNow { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }

    [Fact]
    public void Validator_accepts_a_ticket_once_then_reports_it_consumed()
    {
        var clock = new FakeClock();
        // Capacity 4 leaves room to spare, so only the consumption results are under test here.
        using var validator = new ConnectionTicketValidator(4, clock);
        var id = new JoinAttemptId(Guid.NewGuid());
        string ticket = NewTicket();
        Assert.True(validator.TryAuthorize(id, ticket, clock.UtcNow.AddSeconds(10)));
        // A wrong ticket is tried before the right one. It is Rejected without using up the
        // authorization, because the correct ticket is still Accepted on the next line.
        Assert.Equal(ConnectionTicketConsumptionResult.Rejected, validator.Consume(id, NewTicket()));
        Assert.Equal(ConnectionTicketConsumptionResult.Accepted, validator.Consume(id, ticket));
        // A second use of the same ticket gives AlreadyConsumed rather than Accepted. An attempt
        // id that was never authorized gives NotFound even with a well-formed ticket.
        Assert.Equal(ConnectionTicketConsumptionResult.AlreadyConsumed, validator.Consume(id, ticket));
        Assert.Equal(ConnectionTicketConsumptionResult.NotFound, validator.Consume(new JoinAttemptId(Guid.NewGuid()), ticket));
    }

    [Fact]
    public void Validator_revokes_expires_and_refuses_when_full()
    {
        var clock = new FakeClock();
        using var validator = new ConnectionTicketValidator(2, clock);
        var revoked = new JoinAttemptId(Guid.NewGuid());
        var expiring = new JoinAttemptId(Guid.NewGuid());
        string ticket = NewTicket();
        Assert.True(validator.TryAuthorize(revoked, ticket, clock.UtcNow.AddSeconds(30)));
        // Both attempts use the same ticket string and both are accepted, so authorizations are
        // keyed by attempt id. The third call is refused because both of the 2 slots are taken.
        Assert.True(validator.TryAuthorize(expiring, ticket, clock.UtcNow.AddSeconds(5)));
        Assert.False(validator.TryAuthorize(new JoinAttemptId(Guid.NewGuid()), ticket, clock.UtcNow.AddSeconds(5)));
        Assert.True(validator.Revoke(revoked));
        Assert.Equal(ConnectionTicketConsumptionResult.Revoked, validator.Consume(revoked, ticket));
        // Moving the clock exactly 5 seconds puts it on the expiring attempt's deadline. Consume
        // then reports Expired, so a ticket stops working at the instant it expires.
        clock.UtcNow = clock.UtcNow.AddSeconds(5);
        Assert.Equal(ConnectionTicketConsumptionResult.Expired, validator.Consume(expiring, ticket));
        // After the revocation and expiry above, an authorization whose expiry equals the current
        // time must still be refused.
        Assert.False(validator.TryAuthorize(new JoinAttemptId(Guid.NewGuid()), ticket, clock.UtcNow));
    }

    [Fact]
    public void Direct_request_round_trips_in_63_bytes_and_refuses_malformed_packets()
    {
        var id = new JoinAttemptId(Guid.NewGuid());
        string ticket = NewTicket();
        byte[] packet = DirectConnectionRequestCodec.Encode(id, ticket);
        // Wrong first byte, an id at bytes 4 to 19 and 63 bytes in total leave 43 bytes after the
        // id, the length of a ticket from NewTicket.
        Assert.Equal(63, packet.Length);
        Assert.True(DirectConnectionRequestCodec.IsRendezvousRequest(packet));
        Assert.True(DirectConnectionRequestCodec.TryDecode(packet, out var request));
        Assert.Equal(id, request!.AttemptId);
        Assert.Equal(ticket, request.ConnectionTicket);

        byte[] wrongMagic = (byte[])packet.Clone();
        wrongMagic[0] = (byte)'X';
        byte[] emptyId = (byte[])packet.Clone();
        // Zeroing bytes 4 to 19 leaves an empty attempt id, which TryDecode must refuse even
        // though the magic and ticket are intact.
        Array.Clear(emptyId, 4, 16);
        byte[] badTicket = (byte[])packet.Clone();
        // Unpadded base64url output never contains '=', so the ticket field no longer holds a
        // valid ticket.
        badTicket[^1] = (byte)'=';
        Assert.False(DirectConnectionRequestCodec.IsRendezvousRequest(wrongMagic));
        // The cases are a wrong first byte, a packet one byte short at 62, an empty id and a bad
        // ticket character.
        foreach (byte[] bad in new[] { wrongMagic, packet[..62], emptyId, badTicket })
        {
            Assert.False(DirectConnectionRequestCodec.TryDecode(bad, out _));
        }
        // Encode throws for a value that is not a full ticket instead of building a packet of
        // another length.
        Assert.Throws<ArgumentException>(() => DirectConnectionRequestCodec.Encode(id, "short"));
    }

    [Fact]
    public void Nat_tokens_round_trip_within_the_token_limit_and_refuse_malformed_input()
    {
        var handle = new MediationHandle(Guid.NewGuid());
        string capability = NewTicket();
        string request = NatPunchRequestTokenCodec.Encode(NatPunchPeerRole.Host, handle, capability);
        // 256 characters is the bound both token kinds are checked against.
        Assert.True(request.Length <= 256);
        Assert.True(NatPunchRequestTokenCodec.TryDecode(request, out var role, out var decodedHandle, out var decodedCapability));
        Assert.Equal((NatPunchPeerRole.Host, handle, capability), (role, decodedHandle, decodedCapability));
        // The same token with its RVP1.2 text changed to RVP1.9 must be refused.
        Assert.False(NatPunchRequestTokenCodec.TryDecode(request.Replace("RVP1.2", "RVP1.9"), out _, out _, out _));

        var id = new JoinAttemptId(Guid.NewGuid());
        string ticket = NewTicket();
        string introduction = NatIntroductionTokenCodec.Encode(id, ticket);
        Assert.True(introduction.Length <= 256);
        Assert.True(NatIntroductionTokenCodec.TryDecode(introduction, out var decoded));
        Assert.Equal((id, ticket), (decoded!.AttemptId, decoded.ConnectionTicket));
        // A token missing its last character is refused, and so is null, with no exception.
        Assert.False(NatIntroductionTokenCodec.TryDecode(introduction[..^1], out _));
        Assert.False(NatIntroductionTokenCodec.TryDecode(null, out _));
        // Encoding refuses a default JoinAttemptId, matching the packet codec's refusal of an
        // empty id.
        Assert.Throws<ArgumentException>(() => NatIntroductionTokenCodec.Encode(default, ticket));
    }

    [Fact]
    public void Digest_matches_only_its_own_ticket()
    {
        string ticket = NewTicket();
        string digest = NatIntroductionTokenCodec.Digest(ticket);
        // The digest is the SHA-256 of the ticket's ASCII bytes in base64url, 43 characters for
        // the 32-byte hash.
        Assert.Equal(Base64Url.EncodeToString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(ticket))), digest);
        Assert.True(NatIntroductionTokenCodec.MatchesDigest(ticket, digest));
        Assert.False(NatIntroductionTokenCodec.MatchesDigest(NewTicket(), digest));
        // A truncated digest and a null ticket both give false rather than throwing.
        Assert.False(NatIntroductionTokenCodec.MatchesDigest(ticket, digest[..^1]));
        Assert.False(NatIntroductionTokenCodec.MatchesDigest(null, digest));
    }
}
