using System;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    /// <summary>Deterministic bounded punch-in and direct-connect traversal policy.</summary>
    public sealed class RendezvousCoordinatorOptions
    {
        /// <summary>Manual outcome-only dedicated fallback. Authentication must come from the caller's backend flow.</summary>
        public NetworkEndpoint? DedicatedFallbackOverride { get; set; }
        /// <summary>Maximum punch request frames. Default is five.</summary>
        public int MaximumPunchRequests { get; set; } = 5;
        /// <summary>Maximum Rendezvous lifecycle checks consumed by one Unity poll tick.</summary>
        public int MaximumAttemptChecksPerPoll { get; set; } = 128;
        /// <summary>Initial scheduling delay between punch request frames. Must be at least 10 milliseconds.</summary>
        public TimeSpan InitialPunchRetryDelay { get; set; } = TimeSpan.FromMilliseconds(200);
        /// <summary>Maximum delay before jitter after exponential backoff.</summary>
        public TimeSpan MaximumPunchRetryDelay { get; set; } = TimeSpan.FromSeconds(2);
        /// <summary>Whole punch phase limit. Must be strictly positive and at most 30 seconds.</summary>
        public TimeSpan PunchTimeout { get; set; } = TimeSpan.FromSeconds(10);
        /// <summary>Direct-connect wait after NAT introduction. Must be strictly positive and at most 30 seconds.</summary>
        public TimeSpan DirectConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>Maximum lifetime requested on each direct connection attempt.</summary>
        public TimeSpan ConnectionTicketLifetime { get; set; } = TimeSpan.FromSeconds(20);
        /// <summary>Bounded positive jitter, from 0.0 through 1.0.</summary>
        public double JitterRatio { get; set; } = 0.2d;

        internal RendezvousCoordinatorOptions CopyAndValidate()
        {
            // Inclusive ranges: 1–20 requests, 1–1024 checks, a delay of at least 10 ms up to a 10
            // s maximum that is no less than the initial delay, 30 s caps on both timeouts, a
            // ticket lifetime of at most 20 s, and jitter from 0 to 1.
            if (MaximumPunchRequests is < 1 or > 20 ||
                MaximumAttemptChecksPerPoll is < 1 or > 1024 ||
                InitialPunchRetryDelay < TimeSpan.FromMilliseconds(10) ||
                MaximumPunchRetryDelay < InitialPunchRetryDelay ||
                MaximumPunchRetryDelay > TimeSpan.FromSeconds(10) ||
                PunchTimeout <= TimeSpan.Zero || PunchTimeout > TimeSpan.FromSeconds(30) ||
                DirectConnectTimeout <= TimeSpan.Zero || DirectConnectTimeout > TimeSpan.FromSeconds(30) ||
                ConnectionTicketLifetime <= TimeSpan.Zero || ConnectionTicketLifetime > TimeSpan.FromSeconds(20) ||
                JitterRatio is < 0d or > 1d || (DedicatedFallbackOverride != null && !ContractValidation.IsNetworkEndpointValid(DedicatedFallbackOverride)))
            {
                throw new ArgumentOutOfRangeException(nameof(RendezvousCoordinatorOptions));
            }
            // Returns a new instance, so the validated values are independent of the caller's
            // object.
            return new RendezvousCoordinatorOptions
            {
                MaximumPunchRequests = MaximumPunchRequests,
                MaximumAttemptChecksPerPoll = MaximumAttemptChecksPerPoll,
                InitialPunchRetryDelay = InitialPunchRetryDelay,
                MaximumPunchRetryDelay = MaximumPunchRetryDelay,
                PunchTimeout = PunchTimeout,
                DirectConnectTimeout = DirectConnectTimeout,
                ConnectionTicketLifetime = ConnectionTicketLifetime,
                JitterRatio = JitterRatio,
                DedicatedFallbackOverride = RendezvousEndpoint.Copy(DedicatedFallbackOverride)
            };
        }
    }
}
