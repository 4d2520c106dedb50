/*
 * Runs a host coordinator and a player coordinator on two loopback LiteNetLib managers until the
 * mediator's introduction yields a direct connection. Further tests cover the timeout,
 * cancellation, refused-ticket and shutdown paths. Pair builds the shared setup in a fixed order:
 * harness, registered session, both managers, the host coordinator, then one join attempt that
 * must be ready for traversal, from which Player creates client coordinators. The tests move both
 * sides forward only by calling Poll, pumped by PollUntilAsync every 10 ms, which also refreshes
 * the host's join attempts when given a host.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Client;
using DradeFen.Rendezvous.Contracts;
using LiteNetLib;
using Xunit;

namespace DradeFen.Rendezvous.Client.Tests;

/// <summary>J15–J17: host and player introduced by the stand-in's mediator, then connected directly.</summary>
public class ConnectionTests
{
    /// <summary>
    /// Takes the manager from the listener and binds it to both IPv4 and IPv6 loopback on port 0,
    /// so the OS picks a free port. Tests later read that port through LocalPort; a failed Start
    /// fails the test here.
    /// </summary>
    private static NetManager StartManager(RendezvousNetListener listener)
    {
        var manager = listener.CreateManager();
        Assert.True(manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0));
        return manager;
    }

    /// <summary>Polls until the condition holds, refreshing the host's attempts about every 200 ms.</summary>
    private static async Task PollUntilAsync(Func<bool> done, RendezvousHostCoordinator? host, params Action[] polls)
    {
        // The 20-second limit fails the test through an assertion instead of letting it hang.
        // nextRefresh starts at zero, so the first pass refreshes at once. Each refresh then sets
        // the next one 200 ms past the current elapsed time: a refresh at 0.43 s makes the next
        // one due at 0.63 s or later. A null host skips refreshing, for tests where the host must
        // not learn of attempts.
        var clock = Stopwatch.StartNew();
        var nextRefresh = TimeSpan.Zero;
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "Timed out polling.");
            if (host is not null && clock.Elapsed >= nextRefresh)
            {
                Assert.True((await host.RefreshJoinAttemptsAsync()).IsSuccess);
                nextRefresh = clock.Elapsed + TimeSpan.FromMilliseconds(200);
            }
            // Each poll delegate runs once per pass, in the order given, before the 10 ms pause;
            // the condition is checked again only after that pause.
            foreach (var poll in polls) poll();
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// Holds one test's setup. Fields marked null! are all assigned by StartAsync before a test
    /// reads them, and DisposeAsync tears them down.
    /// </summary>
    private sealed class Pair : IAsyncDisposable
    {
        public StandInHarness H = null!;
        public PublishedSession Session = null!;
        public RendezvousNetListener HostEvents = new(), PlayerEvents = new();
        public NetManager HostManager = null!, PlayerManager = null!;
        public RendezvousHostCoordinator Host = null!;
        public CreateJoinAttemptResponse Attempt = null!;

        public static async Task<Pair> StartAsync(RegisterSessionRequest? registration = null)
        {
            var pair = new Pair { H = await StandInHarness.StartAsync() };
            pair.Session = await pair.H.RegisterAsync(registration);
            pair.HostManager = StartManager(pair.HostEvents);
            pair.PlayerManager = StartManager(pair.PlayerEvents);
            // The host coordinator exists before the join attempt below is created, so it has no
            // attempt until RefreshJoinAttemptsAsync and Poll run.
            pair.Host = new RendezvousHostCoordinator(pair.HostManager, pair.HostEvents, pair.H.Service.MediatorEndpoint, pair.Session, pair.H.Join);
            // The attempt must be ready for traversal, otherwise start.Attempt would not hold a
            // usable attempt. Every coordinator from Player shares this single attempt.
            var start = await pair.H.Join.CreateConnectionAttemptAsync(StandInHarness.JoinRequest(pair.Session.ListingId));
            Assert.True(start.IsReadyForTraversal);
            pair.Attempt = start.Attempt;
            return pair;
        }

        /// <summary>
        /// Each call makes a new client coordinator on the same player manager, listener and
        /// attempt, so one test can create several players.
        /// </summary>
        public RendezvousClientCoordinator Player(RendezvousCoordinatorOptions? options = null) =>
            new(PlayerManager, PlayerEvents, H.Service.MediatorEndpoint, Attempt, options);

        /// <summary>
        /// The host coordinator is disposed before the managers stop, and the harness goes last.
        /// The shutdown test stops both managers itself, so these Stop calls may run on managers
        /// that are already stopped.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Host.Dispose();
            HostManager.Stop();
            PlayerManager.Stop();
            await H.DisposeAsync();
        }
    }

    [Fact]
    public async Task Host_and_player_connect_directly_after_the_introduction()
    {
        await using var pair = await Pair.StartAsync();
        using var player = pair.Player();
        int completions = 0;
        RendezvousHostAttemptCompletedEventArgs? hostDone = null;
        NetPeer? gameplayPeer = null;
        player.Completed += (_, _) => completions++;
        pair.Host.AttemptCompleted += (_, e) => hostDone = e;
        pair.HostEvents.GameplayEvents.PeerConnectedEvent += peer => gameplayPeer = peer;

        // Both sides must finish: the player reports IsCompleted and the host raises
        // AttemptCompleted. Each pass polls the host first, then the player.
        await PollUntilAsync(() => player.IsCompleted && hostDone is not null, pair.Host, pair.Host.Poll, player.Poll);
        Assert.Equal(RendezvousConnectionState.Connected, player.State);
        Assert.True(player.Outcome!.IsSuccess);
        Assert.Equal(ConnectionState.Connected, player.ConnectedPeer!.ConnectionState);
        // The host's completion names the same attempt id that the player joined with.
        Assert.Equal((RendezvousConnectionState.Connected, pair.Attempt.AttemptId), (hostDone!.State, hostDone.AttemptId));
        // The peer in the host's completion is the same object the gameplay listener saw connect,
        // so the punched connection is handed on to gameplay events.
        Assert.Same(hostDone.Peer, gameplayPeer);
        // An extra Poll after completion must not raise Completed again, which keeps completions
        // at 1.
        player.Poll();
        Assert.Equal(1, completions);
        Assert.True((await player.ReportOutcomeAsync(pair.H.Join)).IsSuccess);
    }

    [Fact]
    public async Task A_player_whose_host_never_polls_times_out_and_is_offered_the_fallback()
    {
        var registration = StandInHarness.Registration();
        // Gives the session a dedicated fallback endpoint; the player's timeout outcome must carry
        // its port 7777 back.
        registration.DedicatedFallback = new NetworkEndpoint { AddressFamily = AddressFamily.InterNetwork, Address = "127.0.0.1", Port = 7777 };
        await using var pair = await Pair.StartAsync(registration);
        // The host is never polled or refreshed, so the punch cannot succeed. With a 500 ms punch
        // timeout the player completes as timed out well inside the 20-second poll limit.
        using var player = pair.Player(new RendezvousCoordinatorOptions { PunchTimeout = TimeSpan.FromMilliseconds(500) });
        await PollUntilAsync(() => player.IsCompleted, null, player.Poll);
        Assert.Equal((RendezvousConnectionState.TimedOut, ConnectionOutcomeKind.PunchTimeout), (player.State, player.Outcome!.Kind));
        Assert.Equal(7777, player.Outcome.DedicatedFallback.Port);
    }

    [Fact]
    public async Task Cancelling_completes_the_player_and_after_a_refresh_the_host()
    {
        await using var pair = await Pair.StartAsync();
        using var player = pair.Player();
        RendezvousHostAttemptCompletedEventArgs? hostDone = null;
        pair.Host.AttemptCompleted += (_, e) => hostDone = e;
        // One refresh and one Poll make the host hold the attempt as pending before the player
        // cancels it.
        await pair.Host.RefreshJoinAttemptsAsync();
        pair.Host.Poll();
        Assert.Equal(1, pair.Host.PendingAttemptCount);

        // The player cancels through the service and shows Cancelled on its next Poll. The host
        // learns of the cancellation only after another refresh and Poll, when AttemptCompleted
        // fires with Cancelled.
        Assert.True((await player.CancelAsync(pair.H.Join)).IsSuccess);
        player.Poll();
        Assert.Equal((RendezvousConnectionState.Cancelled, ConnectionOutcomeKind.Cancelled), (player.State, player.Outcome!.Kind));
        await pair.Host.RefreshJoinAttemptsAsync();
        pair.Host.Poll();
        Assert.Equal((RendezvousConnectionState.Cancelled, ConnectionOutcomeKind.Cancelled), (hostDone!.State, hostDone.Outcome.Kind));
    }

    [Fact]
    public async Task Host_refuses_a_wrong_or_replayed_ticket_and_hands_other_requests_to_gameplay()
    {
        await using var pair = await Pair.StartAsync();
        string? ticket = null;
        // Pulls the connection ticket out of the NAT introduction token, so the ticket can be sent
        // again after it has been used.
        pair.PlayerEvents.PunchEvents.NatIntroductionSuccess += (_, _, token) =>
            ticket = NatIntroductionTokenCodec.TryDecode(token, out var introduction) ? introduction!.ConnectionTicket : null;
        // A second join attempt that no player serves; after the player connects, the host's
        // PendingAttemptCount of 1 is this attempt. Its id is paired with a wrong ticket below.
        var waiting = (await pair.H.Join.CreateAsync(StandInHarness.JoinRequest(pair.Session.ListingId))).Value;
        using var player = pair.Player();
        await PollUntilAsync(() => player.IsCompleted && pair.Host.PendingAttemptCount == 1, pair.Host, pair.Host.Poll, player.Poll);
        Assert.Equal(RendezvousConnectionState.Connected, player.State);

        // A plain LiteNetLib client with no coordinator, used to send hand-built connection data
        // to the host.
        var stranger = new EventBasedNetListener();
        DisconnectReason? refused = null;
        stranger.PeerDisconnectedEvent += (_, info) => refused = info.Reason;
        // The host drops a refused request without answering, so the stranger gives up quickly.
        var strangerManager = new NetManager(stranger) { ReconnectDelay = 50, MaxConnectAttempts = 4 };
        Assert.True(strangerManager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0));
        // Targets the host manager's OS-chosen port on IPv4 loopback.
        var host = new IPEndPoint(IPAddress.Loopback, pair.HostManager.LocalPort);
        ConnectionRequest? gameplayRequest = null;
        // Any request that reaches gameplay is rejected at once, so the stranger sees
        // ConnectionRejected there rather than ConnectionFailed.
        pair.HostEvents.GameplayEvents.ConnectionRequestEvent += request => { gameplayRequest = request; request.Reject(); };
        try
        {
            // A wrong ticket for a pending attempt, then the consumed ticket of the connected one.
            foreach (var (attemptId, attemptTicket) in new[] { (waiting.AttemptId, TicketTests.NewTicket()), (pair.Attempt.AttemptId, ticket!) })
            {
                refused = null;
                // The connection data is the encoded attempt id and ticket. The host must refuse
                // both pairs without passing them to gameplay.
                strangerManager.Connect(host, DirectConnectionRequestCodec.Encode(attemptId, attemptTicket));
                await PollUntilAsync(() => refused is not null, null, pair.Host.Poll, () => strangerManager.PollEvents());
                // ConnectionFailed means the stranger used up its connect attempts with no answer.
                // A DeferredRequestCount of 0 shows the host kept no refused request waiting.
                Assert.Equal(DisconnectReason.ConnectionFailed, refused);
                Assert.Equal(0, pair.Host.DeferredRequestCount);
            }
            // Neither ticketed request reached the gameplay handler.
            Assert.Null(gameplayRequest);
            refused = null;
            // Data that is not an encoded direct connection request goes to gameplay, whose
            // handler rejects it.
            strangerManager.Connect(host, "game-key");
            await PollUntilAsync(() => gameplayRequest is not null && refused is not null, null, pair.Host.Poll, () => strangerManager.PollEvents());
            Assert.Equal(DisconnectReason.ConnectionRejected, refused);
        }
        finally
        {
            strangerManager.Stop();
        }
    }

    [Fact]
    public async Task Dispose_and_a_stopped_manager_complete_the_coordinators()
    {
        await using var pair = await Pair.StartAsync();
        int disposedCompletions = 0;
        var disposed = pair.Player();
        disposed.Completed += (_, e) => { disposedCompletions++; Assert.Equal(ConnectionOutcomeKind.Disposed, e.Outcome.Kind); };
        // Disposing twice raises Completed only once, with a Disposed outcome.
        disposed.Dispose();
        disposed.Dispose();
        Assert.Equal(1, disposedCompletions);

        using var player = pair.Player();
        RendezvousHostAttemptCompletedEventArgs? hostDone = null;
        pair.Host.AttemptCompleted += (_, e) => hostDone = e;
        // The refresh and Poll give the host a pending attempt, so stopping its manager has an
        // attempt to complete.
        await pair.Host.RefreshJoinAttemptsAsync();
        pair.Host.Poll();
        // With both managers stopped under live coordinators, the next Poll on each reports
        // ManagerStopped. The host's own State also becomes ManagerStopped.
        pair.PlayerManager.Stop();
        pair.HostManager.Stop();
        player.Poll();
        pair.Host.Poll();
        Assert.Equal(ConnectionOutcomeKind.ManagerStopped, player.Outcome!.Kind);
        Assert.Equal((RendezvousHostState.ManagerStopped, ConnectionOutcomeKind.ManagerStopped), (pair.Host.State, hostDone!.Outcome.Kind));
    }
}
