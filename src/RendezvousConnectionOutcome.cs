/*
 * Describes how one connection attempt ended: the outcome kind, who reported it, a failure
 * category and phase, the elapsed time, an optional service error code, an optional dedicated
 * fallback endpoint and an optional network peer. Instances come either from FromServiceError,
 * which maps a rendezvous error code to kind, category and phase, or from the internal Create,
 * which the join client uses for caller cancellation. Both go through one private constructor that
 * validates the elapsed time and the fallback endpoint. BucketElapsed turns a duration into the
 * coarse bands sent when an outcome is reported.
 */
using System;
using DradeFen.Rendezvous.Contracts;
using LiteNetLib;

namespace DradeFen.Rendezvous.Client
{
    public sealed class RendezvousConnectionOutcome
    {
        private readonly NetworkEndpoint _dedicatedFallback;

        private RendezvousConnectionOutcome(
            ConnectionOutcomeKind kind,
            RendezvousConnectionOutcomeSource source,
            RendezvousConnectionFailureCategory category,
            RendezvousConnectionPhase phase,
            TimeSpan elapsed,
            RendezvousErrorCode? serviceError,
            NetworkEndpoint dedicatedFallback,
            NetPeer peer)
        {
            if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
            // A null fallback is allowed and means there is none; a non-null one must pass
            // contract validation.
            if (dedicatedFallback != null && !ContractValidation.IsNetworkEndpointValid(dedicatedFallback)) throw new ArgumentException("The dedicated fallback endpoint is invalid.", nameof(dedicatedFallback));
            Kind = kind;
            Source = source;
            Category = category;
            Phase = phase;
            Elapsed = elapsed;
            ServiceError = serviceError;
            // The fallback is passed through RendezvousEndpoint.Copy here and again on every read
            // of DedicatedFallback.
            _dedicatedFallback = RendezvousEndpoint.Copy(dedicatedFallback);
            Peer = peer;
        }

        public ConnectionOutcomeKind Kind { get; }
        public bool IsSuccess => Kind == ConnectionOutcomeKind.Connected;
        public RendezvousConnectionOutcomeSource Source { get; }
        public RendezvousConnectionFailureCategory Category { get; }
        public RendezvousConnectionPhase Phase { get; }
        public TimeSpan Elapsed { get; }
        public RendezvousErrorCode? ServiceError { get; }
        /// <summary>
        /// Tests the stored field directly, so it does not go through Copy.
        /// </summary>
        public bool HasDedicatedFallback => _dedicatedFallback != null;
        public NetworkEndpoint DedicatedFallback => RendezvousEndpoint.Copy(_dedicatedFallback);

        /// <summary>
        /// Only Create can set a peer; FromServiceError always leaves it null.
        /// </summary>
        public NetPeer Peer { get; }

        public static RendezvousConnectionOutcome FromServiceError(
            RendezvousErrorCode error,
            TimeSpan elapsed,
            NetworkEndpoint dedicatedFallback = null)
        {
            // None cannot describe a failure, so it is refused before mapping.
            if (error == RendezvousErrorCode.None) throw new ArgumentException("A service failure outcome requires an error.", nameof(error));
            // SessionFull and LimitExceeded both map to Full with Capacity; ProtocolMismatch is
            // the only code with the Compatibility category, and it sits in the Directory phase.
            // Codes not listed fall to UnknownFailure with Service and Authorization.
            var (kind, category, phase) = error switch
            {
                RendezvousErrorCode.RendezvousUnavailable => (
                    ConnectionOutcomeKind.RendezvousUnavailable,
                    RendezvousConnectionFailureCategory.Directory,
                    RendezvousConnectionPhase.Directory),
                RendezvousErrorCode.InvitationRejected => (
                    ConnectionOutcomeKind.HostRejected,
                    RendezvousConnectionFailureCategory.Authorization,
                    RendezvousConnectionPhase.Authorization),
                RendezvousErrorCode.ProtocolMismatch => (
                    ConnectionOutcomeKind.ProtocolMismatch,
                    RendezvousConnectionFailureCategory.Compatibility,
                    RendezvousConnectionPhase.Directory),
                RendezvousErrorCode.InvalidSession or RendezvousErrorCode.SessionNotFound or
                RendezvousErrorCode.SessionExpired => (
                    ConnectionOutcomeKind.InvitationUnavailable,
                    RendezvousConnectionFailureCategory.Authorization,
                    RendezvousConnectionPhase.Authorization),
                RendezvousErrorCode.SessionFull or RendezvousErrorCode.LimitExceeded => (
                    ConnectionOutcomeKind.Full,
                    RendezvousConnectionFailureCategory.Capacity,
                    RendezvousConnectionPhase.Authorization),
                RendezvousErrorCode.HostUnavailable => (
                    ConnectionOutcomeKind.HostOffline,
                    RendezvousConnectionFailureCategory.HostPresence,
                    RendezvousConnectionPhase.Mediation),
                RendezvousErrorCode.RateLimited => (
                    ConnectionOutcomeKind.RateLimited,
                    RendezvousConnectionFailureCategory.Service,
                    RendezvousConnectionPhase.Authorization),
                _ => (
                    ConnectionOutcomeKind.UnknownFailure,
                    RendezvousConnectionFailureCategory.Service,
                    RendezvousConnectionPhase.Authorization)
            };
            // Source is always RendezvousService, and ServiceError keeps the original code, so
            // SessionFull and LimitExceeded can still be told apart after both become Full.
            return new RendezvousConnectionOutcome(
                kind,
                RendezvousConnectionOutcomeSource.RendezvousService,
                category,
                phase,
                elapsed,
                error,
                dedicatedFallback,
                null);
        }

        /// <summary>
        /// Each band includes its lower bound and excludes its upper one: 0.999 s is SubSecond,
        /// exactly 5 s is FiveToFifteenSeconds, 30 s or more is ThirtySecondsOrMore, and a negative
        /// value throws.
        /// </summary>
        public static ConnectionElapsedBucket BucketElapsed(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
            double seconds = elapsed.TotalSeconds;
            if (seconds < 1) return ConnectionElapsedBucket.SubSecond;
            if (seconds < 5) return ConnectionElapsedBucket.OneToFiveSeconds;
            if (seconds < 15) return ConnectionElapsedBucket.FiveToFifteenSeconds;
            if (seconds < 30) return ConnectionElapsedBucket.FifteenToThirtySeconds;
            return ConnectionElapsedBucket.ThirtySecondsOrMore;
        }

        /// <summary>
        /// Shows only kind and source; the fallback endpoint and peer are left out.
        /// </summary>
        public override string ToString() => string.Format("[RendezvousConnectionOutcome {0}; {1}; credentials redacted]", Kind, Source);

        /// <summary>
        /// Leaves ServiceError null, so outcomes built here carry no service code.
        /// </summary>
        internal static RendezvousConnectionOutcome Create(
            ConnectionOutcomeKind kind,
            RendezvousConnectionOutcomeSource source,
            RendezvousConnectionFailureCategory category,
            RendezvousConnectionPhase phase,
            TimeSpan elapsed,
            NetworkEndpoint dedicatedFallback = null,
            NetPeer peer = null)
        {
            return new RendezvousConnectionOutcome(kind, source, category, phase, elapsed, null, dedicatedFallback, peer);
        }
    }
}
