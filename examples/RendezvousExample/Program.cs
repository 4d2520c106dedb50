// The library's flow end to end, host and player in one process:
//   dotnet run --project examples/RendezvousExample -- http://127.0.0.1:5080/ 127.0.0.1:5081 [publisher credential]
// against a running service (see README.md for the stand-in).
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Client;
using DradeFen.Rendezvous.Contracts;
using LiteNetLib;

// Exits with code 2 if there are fewer than two arguments, if the first is not an absolute URL, or
// if the second does not parse as an ip:port endpoint. The third argument is optional.
if (args.Length < 2 || !Uri.TryCreate(args[0], UriKind.Absolute, out Uri? baseAddress) || !IPEndPoint.TryParse(args[1], out IPEndPoint? mediator))
{
    Console.WriteLine("Usage: RendezvousExample <service base URL> <mediator ip:port> [publisher credential]");
    return 2;
}
string credential = args.Length > 2 ? args[2] : "dev-publisher-credential";
var game = new GameId("example-game");
var environment = new EnvironmentId("local");
// This one protocol value goes into registration, browsing, get, join and update, so every call
// addresses the same protocol version.
const uint Protocol = 1;

using var http = new HttpClient { BaseAddress = new Uri(baseAddress.ToString().TrimEnd('/') + "/") };
var publisher = new RendezvousPublisherClient(http);
var browser = new RendezvousSessionBrowserClient(http);
var joinClient = new RendezvousJoinClient(http);

// Host: publish the session and keep its lease.
var registered = await publisher.RegisterAsync(new RegisterSessionRequest
{
    ContractVersion = 1,
    IdempotencyKey = Guid.NewGuid().ToString(),
    GameId = game,
    EnvironmentId = environment,
    RegionId = new RegionId("local"),
    ProtocolVersion = Protocol,
    BuildVersion = "1.0.0",
    DisplayName = "Example room",
    Visibility = ListingVisibility.Public,
    Capacity = new SessionCapacity { CurrentPlayers = 1, MaximumPlayers = 4 },
}, credential);
Console.WriteLine($"host: register -> {(registered.IsSuccess ? registered.Value.ToString() : $"{registered.Error}: {registered.Message}")}");
// Exits with 1 before any lease maintainer or LiteNetLib manager exists, so nothing needs
// releasing on this path.
if (!registered.IsSuccess) return 1;
PublishedSession session = registered.Value;
var maintainer = publisher.CreateLeaseMaintainer(session, credential);
// RunAsync is started and not awaited. The task is kept and awaited only near the end, after the
// maintainer is disposed, where its Reason is printed.
Task<LeaseMaintenanceResult> leaseRun = maintainer.RunAsync();
Console.WriteLine($"host: lease maintainer running, renews every {session.LeaseRenewAfterSeconds} s");

// Player: find the session.
var all = await browser.BrowseAllAsync(new BrowseSessionsRequest
{
    ContractVersion = 1, GameId = game, EnvironmentId = environment, ProtocolVersion = Protocol, PageSize = 10,
});
Console.WriteLine($"player: browse all pages -> {(all.IsSuccess ? $"{all.Value.Count} session(s)" : all.Error.ToString())}");
var got = await browser.GetAsync(session.ListingId, game, environment, Protocol);
Console.WriteLine($"player: get {session.ListingId} -> {(got.IsSuccess ? got.Value.Session.DisplayName : got.Error.ToString())}");

// Host: one LiteNetLib manager for rendezvous and gameplay.
var hostEvents = new RendezvousNetListener();
NetManager hostManager = hostEvents.CreateManager();
// Binds the IPv4 and IPv6 loopback addresses on port 0, so the OS picks a free port. This lets
// host and player run in one process without clashing.
hostManager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
hostEvents.GameplayEvents.PeerConnectedEvent += peer => Console.WriteLine($"host: gameplay peer connected from {peer}");
var host = new RendezvousHostCoordinator(hostManager, hostEvents, mediator, session, joinClient);
host.AttemptCompleted += (_, e) => Console.WriteLine($"host: attempt {e.AttemptId} -> {e.State} ({e.Outcome.Kind})");

// Player: ask to join, then punch and connect.
var start = await joinClient.CreateConnectionAttemptAsync(new CreateJoinAttemptRequest
{
    ContractVersion = 1, IdempotencyKey = Guid.NewGuid().ToString(), GameId = game, EnvironmentId = environment,
    ListingId = session.ListingId, ProtocolVersion = Protocol,
});
NetManager? playerManager = null;
RendezvousClientCoordinator? player = null;
// A completed start means the service answered with an outcome instead of issuing an attempt. No
// player manager or coordinator is built then, so both stay null and every later use of them is
// null-conditional.
if (start.IsCompleted)
{
    Console.WriteLine($"player: join attempt -> {start.Outcome.Kind} (service error {start.Outcome.ServiceError}, fallback offered: {start.Outcome.HasDedicatedFallback})");
}
else
{
    Console.WriteLine($"player: join attempt {start.Attempt.AttemptId} ready for traversal");
    var playerEvents = new RendezvousNetListener();
    playerManager = playerEvents.CreateManager();
    playerManager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
    player = new RendezvousClientCoordinator(playerManager, playerEvents, mediator, start.Attempt);
    player.Completed += (_, e) => Console.WriteLine($"player: completed -> {e.State} ({e.Outcome.Kind}) in {e.Outcome.Elapsed.TotalMilliseconds:F0} ms");

    // One loop polls both sides; the host reads its join attempts about every half second.
    var clock = Stopwatch.StartNew();
    // Starting at zero makes the first loop pass refresh at once.
    TimeSpan nextRefresh = TimeSpan.Zero;
    while (!player.IsCompleted)
    {
        if (clock.Elapsed >= nextRefresh)
        {
            // The host learns of pending join attempts only through this service call, so it runs
            // about every 500 ms rather than on every 15 ms poll.
            var refreshed = await host.RefreshJoinAttemptsAsync();
            if (!refreshed.IsSuccess) Console.WriteLine($"host: refresh -> {refreshed.Error}");
            // The next refresh is timed from after the await returns. A 200 ms call therefore
            // makes roughly 700 ms between refresh starts.
            nextRefresh = clock.Elapsed + TimeSpan.FromMilliseconds(500);
        }
        host.Poll();
        player.Poll();
        // The loop has no timeout of its own; it ends only when the player coordinator reports
        // completion.
        await Task.Delay(15);
    }
    // A few more host polls let it see the connection complete on its side.
    for (int i = 0; i < 20 && host.PendingAttemptCount > 0; i++)
    {
        host.Poll();
        await Task.Delay(15);
    }
    // Outcome is read with ! because the loop above ended on IsCompleted.
    Console.WriteLine($"player: outcome {player.Outcome!.Kind}, connected peer {player.ConnectedPeer?.ToString() ?? "none"}");
    if (player.Outcome.HasDedicatedFallback)
        Console.WriteLine($"player: dedicated fallback {player.Outcome.DedicatedFallback.Address}:{player.Outcome.DedicatedFallback.Port}");
    // Sends the outcome through the same join client that created the attempt.
    var reported = await player.ReportOutcomeAsync(joinClient);
    Console.WriteLine($"player: report outcome -> {(reported.IsSuccess ? $"recorded {reported.Value.Outcome}" : reported.Error.ToString())}");
}

// Host: update the listing, then take it down and release what it made.
var updated = await publisher.UpdateAsync(session, new UpdateSessionRequest
{
    ContractVersion = 1, RegionId = new RegionId("local"), ProtocolVersion = Protocol, Visibility = ListingVisibility.Public,
    BuildVersion = "1.0.0", DisplayName = "Example room", Capacity = new SessionCapacity { CurrentPlayers = player?.IsCompleted == true && player.Outcome!.IsSuccess ? 2 : 1, MaximumPlayers = 4 },
}, credential);
// The update sent two current players only when the player completed with a successful outcome,
// and one otherwise, including when no attempt was issued.
Console.WriteLine($"host: update -> {(updated.IsSuccess ? "ok" : updated.Error.ToString())}");
var removed = await publisher.DeregisterAsync(session, credential);
Console.WriteLine($"host: deregister -> {(removed.IsSuccess ? "ok" : removed.Error.ToString())}");
// Disposed after deregistering and before leaseRun is awaited.
await maintainer.DisposeAsync();
Console.WriteLine($"host: lease maintainer stopped -> {(await leaseRun).Reason}");
// Coordinators are disposed before their managers are stopped. The player ones exist only if the
// traversal branch ran.
player?.Dispose();
host.Dispose();
playerManager?.Stop();
hostManager.Stop();
// Exit code 0 only when a player coordinator ran and its outcome succeeded. A join that completed
// at creation, or any failure, returns 1.
return player?.Outcome?.IsSuccess == true ? 0 : 1;
