namespace DradeFen.Rendezvous.Client;

/// <summary>Host publication modes.</summary>
public enum RendezvousHostState
{
    /// <summary>The host is actively accepting ordinary directory and join-attempt work.</summary>
    Active = 1,

    /// <summary>The caller-owned LiteNetLib manager is shutting down.</summary>
    ManagerStopped = 2,

    /// <summary>The host has unpublished and released its service authority.</summary>
    Disposed = 3,
}
