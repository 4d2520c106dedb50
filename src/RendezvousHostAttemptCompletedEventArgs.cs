using System;
using DradeFen.Rendezvous.Contracts;
using LiteNetLib;

namespace DradeFen.Rendezvous.Client
{
    /// <summary>Technical completion data for one registered host punch attempt.</summary>
    public sealed class RendezvousHostAttemptCompletedEventArgs : EventArgs
    {
        /// <summary>Creates host-side completion data with a typed outcome.</summary>
        [Obsolete("Completion events now expose a typed Outcome. Construct these arguments only for legacy test doubles.")]
        public RendezvousHostAttemptCompletedEventArgs(
            JoinAttemptId attemptId,
            RendezvousConnectionState state,
            NetPeer? peer)
            : this(attemptId, state, RendezvousCompletionInvariant.FromLegacy(state, peer))
        {
        }

        /// <summary>Creates host-side completion data from the library's validated outcome.</summary>
        internal RendezvousHostAttemptCompletedEventArgs(
            JoinAttemptId attemptId,
            RendezvousConnectionState state,
            RendezvousConnectionOutcome outcome)
        {
            // An empty ID is rejected even though the outcome itself may be valid.
            if (attemptId.Value == Guid.Empty)
            {
                throw new ArgumentException("The completed attempt ID is invalid.", nameof(attemptId));
            }
            RendezvousCompletionInvariant.Validate(state, outcome);
            AttemptId = attemptId; State = state; Outcome = outcome;
        }

        /// <summary>Attempt identifier.</summary>
        public JoinAttemptId AttemptId { get; }
        /// <summary>Completed state.</summary>
        public RendezvousConnectionState State { get; }
        /// <summary>Typed outcome with accepted-peer ownership.</summary>
        public RendezvousConnectionOutcome Outcome { get; }
        /// <summary>Accepted peer projection or <see langword="null"/>.</summary>
        public NetPeer? Peer => Outcome.Peer;
    }
}
