/*
 * Exercises the publisher, browser and join clients over HTTP against the service that
 * StandInHarness starts. The tests cover lease renewal, update and deregistration, the lease
 * maintainer loop, cursor paging and filters, single lookups, the change stream, join attempts,
 * and how CreateConnectionAttemptAsync turns service refusals into outcomes. Each test starts its
 * own harness and disposes it with await using, so listings from one test are not seen by another.
 * SteppedDelay replaces the maintainer's waits, so the test decides when each wait ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Client;
using DradeFen.Rendezvous.Contracts;
using Xunit;

namespace DradeFen.Rendezvous.Client.Tests;

/// <summary>J1–J14 through the library's clients against the stand-in service.</summary>
public class HttpJobTests
{
    [Fact]
    public async Task Publisher_registers_renews_updates_and_deregisters()
    {
        await using var h = await StandInHarness.StartAsync();
        var session = await h.RegisterAsync();
        var found = await h.Browser.BrowseAllAsync(StandInHarness.Filter());
        Assert.Equal(session.ListingId, Assert.Single(found.Value).ListingId);

        // ExpiresAt is captured and 20 ms pass first, so the renewed expiry can be checked as
        // strictly later.
        DateTimeOffset before = session.ExpiresAt;
        await Task.Delay(20);
        var renewed = await h.Publisher.RenewAsync(session, StandInHarness.Credential);
        Assert.True(renewed.IsSuccess);
        Assert.True(session.ExpiresAt > before);
        // RenewAsync writes the new expiry and renew-after interval back into the same session
        // object the caller holds.
        Assert.Equal(renewed.Value.RenewAfterSeconds, session.LeaseRenewAfterSeconds);

        var update = new UpdateSessionRequest
        {
            ContractVersion = 1, RegionId = new RegionId("eu"), ProtocolVersion = 3, Visibility = ListingVisibility.Public,
            BuildVersion = "1.0.1", DisplayName = "Renamed", Capacity = new SessionCapacity { CurrentPlayers = 2, MaximumPlayers = 4 },
        };
        Assert.True((await h.Publisher.UpdateAsync(session, update, StandInHarness.Credential)).IsSuccess);
        var got = await h.Browser.GetAsync(session.ListingId, StandInHarness.Game, StandInHarness.Environment, 3);
        Assert.Equal(("Renamed", 2), (got.Value.Session.DisplayName, got.Value.Session.Capacity.CurrentPlayers));

        // A wrong credential is refused as Unauthorized and leaves the listing in place; the
        // deregistration below still succeeds with the right credential.
        var wrong = await h.Publisher.RenewAsync(session, "another-credential");
        Assert.Equal(RendezvousErrorCode.Unauthorized, wrong.Error);
        Assert.True((await h.Publisher.DeregisterAsync(session, StandInHarness.Credential)).IsSuccess);
        Assert.Empty((await h.Browser.BrowseAllAsync(StandInHarness.Filter())).Value);
        // Once deregistered, a renewal reports NotFound, the same code the lease maintainer test
        // treats as a lost lease.
        Assert.Equal(RendezvousErrorCode.NotFound, (await h.Publisher.RenewAsync(session, StandInHarness.Credential)).Error);
    }

    /// <summary>Each wait returns once the test steps it, or throws when cancelled.</summary>
    private sealed class SteppedDelay : IRendezvousDelay
    {
        /// <summary>
        /// Starts with zero permits, so every DelayAsync blocks until the test calls Release or the
        /// token is cancelled.
        /// </summary>
        public readonly SemaphoreSlim Steps = new(0);
        /// <summary>
        /// Raised atomically before each wait begins, so a value of n means the nth wait has
        /// started; the test reads it with Volatile.Read.
        /// </summary>
        public int Waits;

        public async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Waits);
            await Steps.WaitAsync(cancellationToken);
        }
    }

    [Fact]
    public async Task Lease_maintainer_renews_until_the_lease_is_lost_and_stops_on_dispose()
    {
        await using var h = await StandInHarness.StartAsync();
        var delay = new SteppedDelay();
        var publisher = new RendezvousPublisherClient(h.Http, delay: delay);
        var session = await h.RegisterAsync();
        await using var maintainer = publisher.CreateLeaseMaintainer(session, StandInHarness.Credential);
        int lost = 0;
        maintainer.LeaseLost += (_, _) => lost++;
        // RunAsync starts the loop, which waits in DelayAsync before renewing.
        var run = maintainer.RunAsync();
        DateTimeOffset before = session.ExpiresAt;
        await Task.Delay(20);
        // Releasing the first wait lets one renewal run. The loop reaching its second wait (Waits
        // at 2) shows that renewal has finished, so ExpiresAt can be checked.
        delay.Steps.Release();
        while (Volatile.Read(ref delay.Waits) < 2) await Task.Delay(10);
        Assert.True(session.ExpiresAt > before);

        // With the listing gone, the next renewal fails with NotFound. The loop then stops with
        // LeaseLost and raises LeaseLost exactly once.
        Assert.True((await h.Publisher.DeregisterAsync(session, StandInHarness.Credential)).IsSuccess);
        delay.Steps.Release();
        var result = await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((LeaseMaintenanceStopReason.LeaseLost, RendezvousErrorCode.NotFound, 1), (result.Reason, result.Error, lost));

        // The second maintainer shares the same delay, so its first wait is the third one overall.
        var second = publisher.CreateLeaseMaintainer(await h.RegisterAsync(), StandInHarness.Credential);
        var waiting = second.RunAsync();
        while (Volatile.Read(ref delay.Waits) < 3) await Task.Delay(10);
        // The blocked wait can end only through its token, so DisposeAsync must cancel it for
        // RunAsync to return Disposed.
        await second.DisposeAsync();
        Assert.Equal(LeaseMaintenanceStopReason.Disposed, (await waiting).Reason);
    }

    [Fact]
    public async Task Browse_pages_by_cursor_filters_and_refuses_a_bad_page_size()
    {
        await using var h = await StandInHarness.StartAsync();
        await h.RegisterAsync(StandInHarness.Registration("A"));
        await h.RegisterAsync(StandInHarness.Registration("Full", current: 4));
        await h.RegisterAsync(StandInHarness.Registration("US", region: "us"));

        // A page size of 1 makes BrowseAllAsync follow the cursor across three pages, giving A,
        // Full, US in that order. Capping it at 2 pages leaves the third unread and yields
        // BrowsePageLimitExceeded.
        var all = await h.Browser.BrowseAllAsync(StandInHarness.Filter(pageSize: 1));
        Assert.Equal(new[] { "A", "Full", "US" }, all.Value.Select(l => l.DisplayName));
        var limited = await h.Browser.BrowseAllAsync(StandInHarness.Filter(pageSize: 1), maximumPages: 2);
        Assert.Equal(RendezvousErrorCode.BrowsePageLimitExceeded, limited.Error);

        // ExcludeFull drops Full, which has 4 current players, and the eu region drops US, leaving
        // only A.
        var filter = StandInHarness.Filter();
        filter.ExcludeFull = true;
        filter.RegionId = new RegionId("eu");
        Assert.Equal("A", Assert.Single((await h.Browser.BrowseAsync(filter)).Value.Items).DisplayName);
        // A page size of 0 is refused as a Validation error.
        Assert.Equal(RendezvousErrorCode.Validation, (await h.Browser.BrowseAsync(StandInHarness.Filter(pageSize: 0))).Error);
    }

    [Fact]
    public async Task Get_resolves_a_listing_and_reports_another_not_found()
    {
        await using var h = await StandInHarness.StartAsync();
        var session = await h.RegisterAsync();
        var found = await h.Browser.GetAsync(session.ListingId, StandInHarness.Game, StandInHarness.Environment, 3);
        Assert.Equal(session.ListingId, found.Value.Session.ListingId);
        // A fresh random id matches no listing, so the lookup reports NotFound.
        var missing = await h.Browser.GetAsync(new SessionListingId(Guid.NewGuid()), StandInHarness.Game, StandInHarness.Environment, 3);
        Assert.Equal(RendezvousErrorCode.NotFound, missing.Error);
    }

    [Fact]
    public async Task Stream_resets_then_follows_changes_and_resumes_after_a_cursor()
    {
        await using var h = await StandInHarness.StartAsync();
        var first = await h.RegisterAsync();
        // The 20-second token bounds every MoveNextAsync, so a stalled stream ends the test
        // instead of hanging.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var stream = h.Browser.StreamAsync(StandInHarness.Filter(), null, cancel.Token).GetAsyncEnumerator();

        // Fails the test on the stream ending or on an error item, reporting the error message,
        // and otherwise returns the event.
        async Task<SessionStreamEvent> NextAsync()
        {
            Assert.True(await stream.MoveNextAsync());
            Assert.True(stream.Current.IsSuccess, stream.Current.Message);
            return stream.Current.Value;
        }

        // A new stream begins with Reset, then sends the existing listing, then live Upsert and
        // Remove events as registrations change.
        Assert.Equal(SessionStreamEventKind.Reset, (await NextAsync()).Kind);
        Assert.Equal(first.ListingId, (await NextAsync()).Session!.ListingId);
        var second = await h.RegisterAsync(StandInHarness.Registration("Second"));
        var upsert = await NextAsync();
        Assert.Equal((SessionStreamEventKind.Upsert, second.ListingId), (upsert.Kind, upsert.Session!.ListingId));
        Assert.True((await h.Publisher.DeregisterAsync(first, StandInHarness.Credential)).IsSuccess);
        var remove = await NextAsync();
        Assert.Equal((SessionStreamEventKind.Remove, first.ListingId), (remove.Kind, remove.ListingId!.Value));

        // Resuming from the upsert's cursor skips everything up to it, so the first event is the
        // Remove, with the same cursor as before.
        await using var resumed = h.Browser.StreamAsync(StandInHarness.Filter(), upsert.Cursor, cancel.Token).GetAsyncEnumerator();
        Assert.True(await resumed.MoveNextAsync());
        Assert.Equal((SessionStreamEventKind.Remove, remove.Cursor), (resumed.Current.Value.Kind, resumed.Current.Value.Cursor));
    }

    [Fact]
    public async Task Join_attempts_are_created_seen_by_the_host_cancelled_and_reported()
    {
        await using var h = await StandInHarness.StartAsync();
        var session = await h.RegisterAsync();
        var created = await h.Join.CreateAsync(StandInHarness.JoinRequest(session.ListingId));
        Assert.True(created.IsSuccess, created.Message);
        var attempt = created.Value;
        // The host-side listing shows the new attempt, not cancelled, with the same ticket digest
        // the join client received.
        var seen = Assert.Single((await h.Join.BrowseAllForHostAsync(session)).Value);
        Assert.Equal((attempt.AttemptId, false), (seen.AttemptId, seen.IsCancelled));
        Assert.Equal(attempt.ConnectionTicketDigest, seen.ConnectionTicketDigest);

        // A cancelled attempt stays visible to the host, marked IsCancelled.
        Assert.True((await h.Join.CancelAsync(attempt)).IsSuccess);
        Assert.True(Assert.Single((await h.Join.BrowseAllForHostAsync(session)).Value).IsCancelled);

        var cancelled = RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.Cancelled, RendezvousConnectionOutcomeSource.Caller,
            RendezvousConnectionFailureCategory.Lifecycle, RendezvousConnectionPhase.NatTraversal, TimeSpan.FromSeconds(2));
        var report = await h.Join.ReportOutcomeAsync(attempt, cancelled);
        Assert.Equal((attempt.AttemptId, ConnectionOutcomeKind.Cancelled), (report.Value.AttemptId, report.Value.Outcome));
        // The first report is accepted; reporting the same attempt again is a Conflict.
        Assert.Equal(RendezvousErrorCode.Conflict, (await h.Join.ReportOutcomeAsync(attempt, cancelled)).Error);
        var hostSide = RendezvousConnectionOutcome.Create(ConnectionOutcomeKind.TraversalTimedOut, RendezvousConnectionOutcomeSource.LocalTraversal,
            RendezvousConnectionFailureCategory.NatTraversal, RendezvousConnectionPhase.NatTraversal, TimeSpan.Zero);
        // TraversalTimedOut from local traversal is not reportable, and reporting it throws
        // ArgumentException rather than returning an error result.
        await Assert.ThrowsAsync<ArgumentException>(() => h.Join.ReportOutcomeAsync(attempt, hostSide));
    }

    [Fact]
    public async Task Connection_attempt_for_an_unknown_listing_completes_with_the_fallback()
    {
        await using var h = await StandInHarness.StartAsync();
        var fallback = new NetworkEndpoint { AddressFamily = AddressFamily.InterNetwork, Address = "127.0.0.1", Port = 7777 };
        // For an unknown listing the attempt is not ready for traversal. Its outcome is
        // InvitationUnavailable with SessionNotFound, and it carries the fallback passed in.
        var start = await h.Join.CreateConnectionAttemptAsync(StandInHarness.JoinRequest(new SessionListingId(Guid.NewGuid())), fallback);
        Assert.False(start.IsReadyForTraversal);
        Assert.Equal((ConnectionOutcomeKind.InvitationUnavailable, RendezvousErrorCode.SessionNotFound), (start.Outcome.Kind, start.Outcome.ServiceError!.Value));
        Assert.Equal(7777, start.Outcome.DedicatedFallback.Port);

        var session = await h.RegisterAsync();
        var mismatch = StandInHarness.JoinRequest(session.ListingId);
        // A request with protocol version 4 yields ProtocolMismatch, and a listing registered with
        // 4 current players yields Full.
        mismatch.ProtocolVersion = 4;
        Assert.Equal(ConnectionOutcomeKind.ProtocolMismatch, (await h.Join.CreateConnectionAttemptAsync(mismatch)).Outcome.Kind);
        var full = await h.RegisterAsync(StandInHarness.Registration(current: 4));
        Assert.Equal(ConnectionOutcomeKind.Full, (await h.Join.CreateConnectionAttemptAsync(StandInHarness.JoinRequest(full.ListingId))).Outcome.Kind);
        // The first listing still accepts an ordinary request, which shows the earlier failures
        // came from the request or listing being changed.
        Assert.True((await h.Join.CreateConnectionAttemptAsync(StandInHarness.JoinRequest(session.ListingId))).IsReadyForTraversal);
    }
}
