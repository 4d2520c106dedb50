/*
 * Holds the result of starting a connection: either the join attempt the service issued, ready for
 * traversal, or a terminal outcome that ends the attempt early. The constructor requires exactly
 * one of the two, and both factories reject null before reaching it.
 */
using System;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    public sealed class RendezvousConnectionStartResult
    {
        internal RendezvousConnectionStartResult(
            CreateJoinAttemptResponse attempt,
            RendezvousConnectionOutcome outcome)
        {
            // Equal null-ness means both are missing or both are set, the two combinations that
            // are refused.
            if ((attempt == null) == (outcome == null))
            {
                throw new ArgumentException("A connection start result requires exactly one attempt or terminal outcome.");
            }
            Attempt = attempt;
            Outcome = outcome;
        }

        public CreateJoinAttemptResponse Attempt { get; }
        public RendezvousConnectionOutcome Outcome { get; }
        public bool IsReadyForTraversal => Attempt != null;
        public bool IsCompleted => Outcome != null;

        public static RendezvousConnectionStartResult ReadyForTraversal(CreateJoinAttemptResponse attempt)
        {
            return new RendezvousConnectionStartResult(attempt ?? throw new ArgumentNullException(nameof(attempt)), null);
        }

        public static RendezvousConnectionStartResult Completed(RendezvousConnectionOutcome outcome)
        {
            return new RendezvousConnectionStartResult(null, outcome ?? throw new ArgumentNullException(nameof(outcome)));
        }
    }
}
