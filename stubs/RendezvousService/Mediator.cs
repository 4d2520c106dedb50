// Stand-in for the Rendezvous service's NAT mediator, for tests, the example and local tries. It
// answers LiteNetLib NAT introduction requests on loopback and introduces the two sides of a join
// attempt by the endpoints it observes.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;
using LiteNetLib;

namespace DradeFen.Rendezvous.StandIn;

/// <summary>A LiteNetLib manager whose NAT punch module introduces the peers of one attempt.</summary>
internal sealed class Mediator : INatPunchListener, IDisposable
{
    private readonly RendezvousStandIn _service;
    private readonly NetManager _manager;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _pollLoop;

    public Mediator(RendezvousStandIn service, int port)
    {
        _service = service;
        _manager = new NetManager(new EventBasedNetListener()) { NatPunchEnabled = true, IPv6Enabled = false };
        _manager.NatPunchModule.Init(this);
        if (!_manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port))
            throw new InvalidOperationException($"The mediator could not bind UDP port {port}.");
        Endpoint = new IPEndPoint(IPAddress.Loopback, _manager.LocalPort);
        _pollLoop = Task.Run(PollAsync);
    }

    /// <summary>Where peers send their introduction requests.</summary>
    public IPEndPoint Endpoint { get; }

    void INatPunchListener.OnNatIntroductionRequest(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, string token)
    {
        // Anything that doesn't decode, or that the service doesn't recognise, is ignored.
        if (!NatPunchRequestTokenCodec.TryDecode(token, out var role, out var handle, out var capability)) return;
        // Only the observed endpoint is used, as both internal and external address, so all
        // traffic stays where the mediator saw it come from.
        var introduction = _service.OnPunchRequest(role, handle, capability, remoteEndPoint);
        if (introduction is { } found)
        {
            _manager.NatPunchModule.NatIntroduce(found.Host, found.Host, found.Client, found.Client, found.Token);
        }
    }

    void INatPunchListener.OnNatIntroductionSuccess(IPEndPoint targetEndPoint, NatAddressType type, string token)
    {
    }

    public void Dispose()
    {
        _stop.Cancel();
        _pollLoop.Wait();
        _manager.Stop();
        _stop.Dispose();
    }

    private async Task PollAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            _manager.NatPunchModule.PollEvents();
            _manager.PollEvents();
            try { await Task.Delay(10, _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
