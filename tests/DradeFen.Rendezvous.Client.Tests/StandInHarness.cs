using System;
using System.Net.Http;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Client;
using DradeFen.Rendezvous.Contracts;
using DradeFen.Rendezvous.StandIn;
using Xunit;

namespace DradeFen.Rendezvous.Client.Tests;

/// <summary>A stand-in service on free loopback ports, and the library's clients pointed at it.</summary>
internal sealed class StandInHarness : IAsyncDisposable
{
    public const string Credential = "test-publisher-credential";
    public static readonly GameId Game = new("game");
    public static readonly EnvironmentId Environment = new("dev");

    private StandInHarness(RendezvousStandIn service)
    {
        Service = service;
        // One HttpClient serves every client below, and DisposeAsync disposes it along with the
        // service.
        Http = new HttpClient { BaseAddress = service.BaseAddress };
        Publisher = new RendezvousPublisherClient(Http);
        Browser = new RendezvousSessionBrowserClient(Http);
        Join = new RendezvousJoinClient(Http);
    }

    public RendezvousStandIn Service { get; }
    public HttpClient Http { get; }
    public RendezvousPublisherClient Publisher { get; }
    public RendezvousSessionBrowserClient Browser { get; }
    public RendezvousJoinClient Join { get; }

    public static async Task<StandInHarness> StartAsync() => new(await RendezvousStandIn.StartAsync(
        "--urls", "http://127.0.0.1:0", "--mediatorPort", "0", "--publisherCredential", Credential));

    /// <summary>
    /// The defaults give a public listing in region eu with one of four players, which the default
    /// Filter can see.
    /// </summary>
    public static RegisterSessionRequest Registration(string name = "Room", int current = 1, string region = "eu") => new()
    {
        ContractVersion = 1,
        GameId = Game,
        EnvironmentId = Environment,
        RegionId = new RegionId(region),
        ProtocolVersion = 3,
        BuildVersion = "1.0.0",
        DisplayName = name,
        Visibility = ListingVisibility.Public,
        Capacity = new SessionCapacity { CurrentPlayers = current, MaximumPlayers = 4 },
    };

    public static BrowseSessionsRequest Filter(int pageSize = 100) => new()
    {
        ContractVersion = 1, GameId = Game, EnvironmentId = Environment, ProtocolVersion = 3, PageSize = pageSize,
    };

    /// <summary>
    /// Each call gets a fresh GUID idempotency key, so two join requests for the same listing are
    /// not sent as one repeated request.
    /// </summary>
    public static CreateJoinAttemptRequest JoinRequest(SessionListingId listingId) => new()
    {
        ContractVersion = 1, GameId = Game, EnvironmentId = Environment, ListingId = listingId, ProtocolVersion = 3,
        IdempotencyKey = Guid.NewGuid().ToString(),
    };

    public async Task<PublishedSession> RegisterAsync(RegisterSessionRequest? request = null)
    {
        // A failed registration fails the test with the service's message, so callers get a
        // published session without checking the result themselves.
        var result = await Publisher.RegisterAsync(request ?? Registration(), Credential);
        Assert.True(result.IsSuccess, result.Message);
        return result.Value;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Service.DisposeAsync();
    }
}
