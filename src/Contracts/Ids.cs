using System;

namespace DradeFen.Rendezvous.Contracts;

// Ids compare by value and print as their bare value, because they go into URLs and log text.

/// <summary>Identifies one join attempt issued by the service.</summary>
public readonly record struct JoinAttemptId(Guid Value)
{
    /// <inheritdoc />
    public override string ToString() => Value.ToString();
}

/// <summary>Identifies one published session listing.</summary>
public readonly record struct SessionListingId(Guid Value)
{
    /// <inheritdoc />
    public override string ToString() => Value.ToString();
}

/// <summary>Identifies the lease that keeps a listing published.</summary>
public readonly record struct LeaseId(Guid Value)
{
    /// <inheritdoc />
    public override string ToString() => Value.ToString();
}

/// <summary>Names a mediation slot at the NAT mediator: a host's presence or one attempt.</summary>
public readonly record struct MediationHandle(Guid Value)
{
    /// <inheritdoc />
    public override string ToString() => Value.ToString();
}

/// <summary>Identifies the game a session belongs to.</summary>
public readonly record struct GameId(string Value)
{
    /// <inheritdoc />
    public override string ToString() => Value;
}

/// <summary>Identifies the game's environment, such as production or staging.</summary>
public readonly record struct EnvironmentId(string Value)
{
    /// <inheritdoc />
    public override string ToString() => Value;
}

/// <summary>Identifies the region a session is hosted in.</summary>
public readonly record struct RegionId(string Value)
{
    /// <inheritdoc />
    public override string ToString() => Value;
}
