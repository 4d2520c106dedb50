using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Net;
using System.Net.Sockets;

namespace DradeFen.Rendezvous.Client;

/// <summary>
/// Adapter that swaps the caller-owned LiteNetLib listener for one produced
/// by <see cref="CreateManager"/>.  The wrapped listener still receives
/// ordinary events after the method has already finished RV1 connection-
/// request classification.
/// </summary>
public sealed class RendezvousNetListener : INetEventListener
{
    private NetManager? _manager;

    /// <summary>
    /// Listener that receives the ordinary LiteNetLib game connection callbacks
    /// after Rendezvous connection-request classification.
    /// </summary>
    public EventBasedNetListener GameplayEvents { get; } = new();

    /// <summary>
    /// Listener surface that exposes only the native NAT-punch callbacks needed
    /// for client initiation and success Hole Punch address refreshes.
    /// </summary>
    public EventBasedNatPunchListener PunchEvents { get; } = new();

    /// <summary>
    /// Creates the one LiteNetLib manager whose callbacks flow through this
    /// Rendezvous adapter.
    /// </summary>
    /// <returns>Manager that is ready for ordinary <c>Start(port)</c> use</returns>
    /// <exception cref="InvalidOperationException">
    /// This adapter has already created or bound a manager.
    /// </exception>
    public NetManager CreateManager()
    {
        // An adapter binds to at most one manager. ValidateManager accepts only that stored
        // instance, so a second call throws instead of replacing it.
        if (_manager is not null)
        {
            throw new InvalidOperationException(
                "This Rendezvous listener is already bound to a LiteNetLib manager.");
        }

        var manager = new NetManager(this)
        {
            NatPunchEnabled = true,
        };
        // The NAT punch module is wired to PunchEvents before the manager is returned, so punch
        // callbacks are live as soon as the caller starts the manager.
        manager.NatPunchModule.Init(PunchEvents);
        _manager = manager;
        return manager;
    }

    internal void ValidateManager(NetManager manager)
    {
        // This compares by reference. A manager built elsewhere would not route its connection
        // requests through this adapter's classification.
        if (!ReferenceEquals(_manager, manager))
        {
            throw new InvalidOperationException(
                "The LiteNetLib manager must be created by this Rendezvous listener.");
        }
    }

    internal event Action<NetPeer>? RendezvousPeerConnected;

    internal event Action<NetPeer, DisconnectInfo>?
        RendezvousPeerDisconnected;

    internal event Action<ConnectionRequest>? RendezvousConnectionRequest;

    internal event Action<IPEndPoint, SocketError>? RendezvousNetworkError;

    /// <inheritdoc/>
    public void OnPeerConnected(NetPeer peer)
    {
        // Internal Rendezvous subscribers run before the gameplay listener, so attempt state is
        // updated before game code sees the same callback.
        RendezvousPeerConnected?.Invoke(peer);
        ((INetEventListener)GameplayEvents).OnPeerConnected(peer);
    }

    /// <inheritdoc/>
    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        RendezvousPeerDisconnected?.Invoke(peer, disconnectInfo);
        ((INetEventListener)GameplayEvents).OnPeerDisconnected(peer, disconnectInfo);
    }

    /// <inheritdoc/>
    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError)
    {
        RendezvousNetworkError?.Invoke(endPoint, socketError);
        ((INetEventListener)GameplayEvents).OnNetworkError(endPoint, socketError);
    }

    /// <inheritdoc/>
    public void OnNetworkReceive(
        NetPeer peer,
        NetPacketReader reader,
        byte channelNumber,
        DeliveryMethod deliveryMethod)
    {
        ((INetEventListener)GameplayEvents).OnNetworkReceive(peer, reader, channelNumber, deliveryMethod);
    }

    /// <inheritdoc/>
    public void OnNetworkReceiveUnconnected(
        IPEndPoint remoteEndPoint,
        NetPacketReader reader,
        UnconnectedMessageType messageType)
    {
        ((INetEventListener)GameplayEvents).OnNetworkReceiveUnconnected(
            remoteEndPoint,
            reader,
            messageType);
    }

    /// <inheritdoc/>
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
    {
        ((INetEventListener)GameplayEvents).OnNetworkLatencyUpdate(peer, latency);
    }

    /// <inheritdoc/>
    public void OnConnectionRequest(ConnectionRequest request)
    {
        // Classification reads the remaining payload. The reader position is restored afterwards
        // so that whichever handler gets the request sees the data from its original start.
        var before = request.Data.Position;
        var isRendezvous = DirectConnectionRequestCodec.IsRendezvousRequest(
            request.Data.GetRemainingBytesSpan());
        request.Data.SetPosition(before);

        // Requests that are not RV1 go straight to gameplay handling and never reach the
        // Rendezvous handler.
        if (!isRendezvous)
        {
            ((INetEventListener)GameplayEvents).OnConnectionRequest(request);
            return;
        }

        var handler = RendezvousConnectionRequest;
        if (handler is null)
        {
            // With no Rendezvous subscriber, an RV1 request is force-rejected with an empty
            // payload rather than being handed to gameplay code.
            request.RejectForce(Array.Empty<byte>());
        }
        else
        {
            handler(request);
        }
    }

    /// <inheritdoc/>
    public void OnMessageDelivered(NetPeer peer, object? userData)
    {
        ((INetEventListener)GameplayEvents).OnMessageDelivered(peer, userData);
    }

    /// <inheritdoc/>
    public void OnNtpResponse(NtpPacket packet)
    {
        ((INetEventListener)GameplayEvents).OnNtpResponse(packet);
    }

    /// <inheritdoc/>
    public void OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress)
    {
        ((INetEventListener)GameplayEvents).OnPeerAddressChanged(peer, previousAddress);
    }
}
