/*
 * Checks the mapping and validation rules behind connection outcomes, with no network involved.
 * The tests cover service error codes to outcome kind and failure category, elapsed-time buckets,
 * how completion event args pair states with outcomes, and the limits ContractValidation sets on
 * tickets, endpoints, capacity, cursors, names, metadata and reportable kinds. The shared Fallback
 * endpoint is valid, so tests can check that outcomes carry it through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using DradeFen.Rendezvous.Client;
using DradeFen.Rendezvous.Contracts;
using Xunit;

namespace DradeFen.Rendezvous.Client.Tests;

/// <summary>J20 and the contract rules the jobs rest on.</summary>
public class OutcomeTests
{
    /// <summary>
    /// A valid IPv4 loopback endpoint used as the dedicated fallback; the assertions look for its
    /// port 7777.
    /// </summary>
    private static readonly NetworkEndpoint Fallback = new() { AddressFamily = AddressFamily.InterNetwork, Address = "127.0.0.1", Port = 7777 };

    [Theory]
    [InlineData(RendezvousErrorCode.RendezvousUnavailable, ConnectionOutcomeKind.RendezvousUnavailable, RendezvousConnectionFailureCategory.Directory)]
    [InlineData(RendezvousErrorCode.InvitationRejected, ConnectionOutcomeKind.HostRejected, RendezvousConnectionFailureCategory.Authorization)]
    [InlineData(RendezvousErrorCode.ProtocolMismatch, ConnectionOutcomeKind.ProtocolMismatch, RendezvousConnectionFailureCategory.Compatibility)]
    [InlineData(RendezvousErrorCode.SessionExpired, ConnectionOutcomeKind.InvitationUnavailable, RendezvousConnectionFailureCategory.Authorization)]
    [InlineData(RendezvousErrorCode.SessionFull, ConnectionOutcomeKind.Full, RendezvousConnectionFailureCategory.Capacity)]
    [InlineData(RendezvousErrorCode.HostUnavailable, ConnectionOutcomeKind.HostOffline, RendezvousConnectionFailureCategory.HostPresence)]
    [InlineData(RendezvousErrorCode.RateLimited, ConnectionOutcomeKind.RateLimited, RendezvousConnectionFailureCategory.Service)]
    [InlineData(RendezvousErrorCode.Validation, ConnectionOutcomeKind.UnknownFailure, RendezvousConnectionFailureCategory.Service)]
    public void Service_errors_map_to_failure_outcomes_that_carry_the_fallback(
        RendezvousErrorCode error, ConnectionOutcomeKind kind, RendezvousConnectionFailureCategory category)
    {
        // In every row the outcome comes from RendezvousService, is not a success, keeps the
        // fallback and the original error code, and has a kind that IsReportableConnectionOutcome
        // rejects. Validation has no kind of its own and falls to UnknownFailure.
        var outcome = RendezvousConnectionOutcome.FromServiceError(error, TimeSpan.FromSeconds(2), Fallback);
        Assert.Equal((kind, category, error), (outcome.Kind, outcome.Category, outcome.ServiceError!.Value));
        Assert.Equal(RendezvousConnectionOutcomeSource.RendezvousService, outcome.Source);
        Assert.False(outcome.IsSuccess);
        Assert.Equal(7777, outcome.DedicatedFallback.Port);
        Assert.False(ContractValidation.IsReportableConnectionOutcome(outcome.Kind));
    }

    [Fact]
    public void Service_error_outcomes_refuse_none_and_a_bad_fallback()
    {
        // None is refused because it is not an error. A fallback whose InterNetworkV6 family does
        // not match its IPv4 address is also refused.
        Assert.Throws<ArgumentException>(() => RendezvousConnectionOutcome.FromServiceError(RendezvousErrorCode.None, TimeSpan.Zero));
        var bad = new NetworkEndpoint { AddressFamily = AddressFamily.InterNetworkV6, Address = "127.0.0.1", Port = 1 };
        Assert.Throws<ArgumentException>(() => RendezvousConnectionOutcome.FromServiceError(RendezvousErrorCode.SessionFull, TimeSpan.Zero, bad));
    }

    [Theory]
    [InlineData(999, ConnectionElapsedBucket.SubSecond)]
    [InlineData(1000, ConnectionElapsedBucket.OneToFiveSeconds)]
    [InlineData(4999, ConnectionElapsedBucket.OneToFiveSeconds)]
    [InlineData(5000, ConnectionElapsedBucket.FiveToFifteenSeconds)]
    [InlineData(15000, ConnectionElapsedBucket.FifteenToThirtySeconds)]
    [InlineData(30000, ConnectionElapsedBucket.ThirtySecondsOrMore)]
    public void Elapsed_buckets_have_exclusive_upper_bounds(int milliseconds, ConnectionElapsedBucket bucket)
    {
        // Each boundary belongs to the bucket above it: 999 ms is SubSecond but 1000 ms is
        // OneToFiveSeconds, and 4999 ms stays there while 5000 ms moves up.
        Assert.Equal(bucket, RendezvousConnectionOutcome.BucketElapsed(TimeSpan.FromMilliseconds(milliseconds)));
    }

#pragma warning disable CS0618 // The legacy constructors are part of J20.
    [Fact]
    public void Completion_args_pair_a_connected_outcome_only_with_the_connected_state()
    {
        // The obsolete constructors derive the outcome from the state: Cancelled gives a Cancelled
        // outcome with no peer, and a host TimedOut gives DirectTimeout.
        var cancelled = new RendezvousConnectionCompletedEventArgs(RendezvousConnectionState.Cancelled, (LiteNetLib.NetPeer?)null);
        Assert.Equal(ConnectionOutcomeKind.Cancelled, cancelled.Outcome.Kind);
        Assert.Null(cancelled.Peer);
        var hostTimedOut = new RendezvousHostAttemptCompletedEventArgs(new JoinAttemptId(Guid.NewGuid()), RendezvousConnectionState.TimedOut, (LiteNetLib.NetPeer?)null);
        Assert.Equal(ConnectionOutcomeKind.DirectTimeout, hostTimedOut.Outcome.Kind);

        // Connected without a peer throws ArgumentNullException, and a state still in progress
        // such as Punching is out of range. A host attempt with the default id throws
        // ArgumentException.
        Assert.Throws<ArgumentNullException>(() => new RendezvousConnectionCompletedEventArgs(RendezvousConnectionState.Connected, (LiteNetLib.NetPeer?)null));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RendezvousConnectionCompletedEventArgs(RendezvousConnectionState.Punching, (LiteNetLib.NetPeer?)null));
        Assert.Throws<ArgumentException>(() => new RendezvousHostAttemptCompletedEventArgs(default, RendezvousConnectionState.Cancelled, (LiteNetLib.NetPeer?)null));
        var connected = RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.Connected, RendezvousConnectionOutcomeSource.LocalTraversal,
            RendezvousConnectionFailureCategory.None, RendezvousConnectionPhase.Complete, TimeSpan.Zero);
        Assert.True(connected.IsSuccess);
        Assert.NotNull(new RendezvousConnectionCompletedEventArgs(RendezvousConnectionState.Connected, connected));
        // A successful outcome may go only with the Connected state; pairing it with Rejected
        // throws.
        Assert.Throws<ArgumentException>(() => new RendezvousConnectionCompletedEventArgs(RendezvousConnectionState.Rejected, connected));
    }
#pragma warning restore CS0618

    [Fact]
    public void Validation_rules_bound_tickets_endpoints_capacity_and_reportable_kinds()
    {
        // A fresh ticket is valid, but appending a character or replacing its first character with
        // '+' makes it invalid.
        Assert.True(ContractValidation.IsConnectionTicketValid(TicketTests.NewTicket()));
        Assert.False(ContractValidation.IsConnectionTicketValid(TicketTests.NewTicket() + "A"));
        Assert.False(ContractValidation.IsConnectionTicketValid("+" + TicketTests.NewTicket()[1..]));
        Assert.True(ContractValidation.IsNetworkEndpointValid(Fallback));
        // The address must match its family, and the port must be nonzero; 65535 is accepted.
        Assert.True(ContractValidation.IsNetworkEndpointValid(new() { AddressFamily = AddressFamily.InterNetworkV6, Address = "::1", Port = 65535 }));
        Assert.False(ContractValidation.IsNetworkEndpointValid(new() { AddressFamily = AddressFamily.InterNetwork, Address = "::1", Port = 1 }));
        Assert.False(ContractValidation.IsNetworkEndpointValid(new() { AddressFamily = AddressFamily.InterNetwork, Address = "127.0.0.1", Port = 0 }));
        // Current players may equal but not exceed the maximum, and a maximum of 0 is refused even
        // with 0 current players.
        Assert.True(ContractValidation.IsCapacityValid(new() { CurrentPlayers = 4, MaximumPlayers = 4 }));
        Assert.False(ContractValidation.IsCapacityValid(new() { CurrentPlayers = 5, MaximumPlayers = 4 }));
        Assert.False(ContractValidation.IsCapacityValid(new() { CurrentPlayers = 0, MaximumPlayers = 0 }));
        // A cursor with a space, a whitespace-only display name and a metadata value with a line
        // break are each refused.
        Assert.False(ContractValidation.IsCursorValid("a b"));
        Assert.False(ContractValidation.IsDisplayNameValid("   "));
        Assert.False(ContractValidation.IsMetadataValid(new Dictionary<string, string> { ["k"] = "line\nbreak" }));
        // PunchTimeout may be reported, but TraversalTimedOut may not.
        Assert.True(ContractValidation.IsReportableConnectionOutcome(ConnectionOutcomeKind.PunchTimeout));
        Assert.False(ContractValidation.IsReportableConnectionOutcome(ConnectionOutcomeKind.TraversalTimedOut));
    }
}
