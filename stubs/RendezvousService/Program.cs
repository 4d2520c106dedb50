// Stand-in for the Rendezvous service and its NAT mediator, for tests, the example and local
// tries; see RendezvousStandIn.cs for its settings. It runs until Ctrl+C.
using System;
using DradeFen.Rendezvous.StandIn;

await using var service = await RendezvousStandIn.StartAsync(args);
Console.WriteLine($"Rendezvous stand-in: HTTP {service.BaseAddress} mediator udp://{service.MediatorEndpoint}");
await service.WaitForShutdownAsync();
