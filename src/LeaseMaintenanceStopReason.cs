namespace DradeFen.Rendezvous.Client;

/// <summary>Reason a host-owned lease loop stopped.</summary>
public enum LeaseMaintenanceStopReason
{
    /// <summary>The loop was cancelled by the host or caller.</summary>
    Cancelled = 1,

    /// <summary>The lease loop stopped following owner disposal.</summary>
    Disposed = 2,

    /// <summary>The service reported the lease is no longer valid.</summary>
    LeaseLost = 3,

    /// <summary>The host encountered an unrecoverable renewal failure.</summary>
    Failed = 4,
}
