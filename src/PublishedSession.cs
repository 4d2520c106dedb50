/*
 * Holds the identifiers and credentials the service returned when a session was registered, plus
 * the lease expiry and renew-after interval that later renewals overwrite. Only those two timing
 * values can change after construction, and they sit behind a lock so a reader on another thread
 * never sees a half-written value. ToString shows only the listing id, leaving out the lease token
 * and presence capability.
 */
using System;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    public sealed class PublishedSession
    {
        /// <summary>
        /// Guards only the two timing fields, each read and written under its own lock acquisition,
        /// so a reader can see a new expiry paired with an old renew interval.
        /// </summary>
        private readonly object _timingGate = new();
        private DateTimeOffset _expiresAt;
        private int _leaseRenewAfterSeconds;

        internal PublishedSession(RegisterSessionResponse response)
        {
            ListingId = response.ListingId;
            LeaseId = response.LeaseId;
            LeaseToken = response.LeaseToken;
            HostPresenceHandle = response.HostPresenceHandle;
            HostPresenceCapability = response.HostPresenceCapability;
            _expiresAt = response.ExpiresAt;
            _leaseRenewAfterSeconds = response.LeaseRenewAfterSeconds;
            HostPresenceRefreshAfterSeconds = response.HostPresenceRefreshAfterSeconds;
        }

        public SessionListingId ListingId { get; }
        public LeaseId LeaseId { get; }
        public string LeaseToken { get; }
        public MediationHandle HostPresenceHandle { get; }
        public string HostPresenceCapability { get; }

        public DateTimeOffset ExpiresAt
        {
            get { lock (_timingGate) { return _expiresAt; } }
            internal set { lock (_timingGate) { _expiresAt = value; } }
        }

        public int LeaseRenewAfterSeconds
        {
            get { lock (_timingGate) { return _leaseRenewAfterSeconds; } }
            internal set { lock (_timingGate) { _leaseRenewAfterSeconds = value; } }
        }

        public int HostPresenceRefreshAfterSeconds { get; }

        public override string ToString() => $"[PublishedSession {ListingId}; credentials redacted]";
    }
}
