/*
 * Keeps an in-memory, lock-guarded table of connection tickets keyed by join attempt, so that each
 * authorized ticket can be consumed at most once before it expires. TryAuthorize stores an HMAC
 * fingerprint of the ticket, never the ticket text. Consume compares a presented ticket with that
 * fingerprint in fixed time and marks the entry used. Revoke blocks any later use. Each of these
 * calls takes the same lock, checks disposal and reads the injected clock, and expired entries are
 * swept from inside these calls rather than on a timer. Dispose zeroes all fingerprints and the
 * key, after which TryAuthorize, Consume and Revoke throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    public sealed class ConnectionTicketValidator : IDisposable
    {
        /// <summary>
        /// Caps the table size; consumed and revoked entries still count toward it until they
        /// expire and are removed.
        /// </summary>
        private readonly int _maximumAuthorizedTickets;
        private readonly IConnectionTicketClock _clock;
        private readonly object _gate = new object();
        private readonly Dictionary<JoinAttemptId, TicketEntry> _tickets = new Dictionary<JoinAttemptId, TicketEntry>();
        /// <summary>
        /// Per-instance random HMAC key, so fingerprints can be compared only within this instance
        /// and are meaningless once Dispose zeroes it.
        /// </summary>
        private readonly byte[] _fingerprintKey = new byte[32];
        private bool _disposed;

        public ConnectionTicketValidator(int maximumAuthorizedTickets = 1024)
            : this(maximumAuthorizedTickets, new SystemConnectionTicketClock())
        {
        }

        internal ConnectionTicketValidator(int maximumAuthorizedTickets, IConnectionTicketClock clock)
        {
            // Accepts 1 through 10000 entries; the public constructor defaults to 1024.
            if (maximumAuthorizedTickets < 1 || maximumAuthorizedTickets > 10000) throw new ArgumentOutOfRangeException(nameof(maximumAuthorizedTickets));
            _maximumAuthorizedTickets = maximumAuthorizedTickets;
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            RandomNumberGenerator.Fill(_fingerprintKey);
        }

        public bool TryAuthorize(JoinAttemptId attemptId, string connectionTicket, DateTimeOffset expiresAt)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                DateTimeOffset now = _clock.UtcNow;
                // Bad input returns false without touching the table; the expiry must be strictly
                // later than now, so a ticket expiring exactly now is refused.
                if (attemptId.Value == Guid.Empty || !ContractValidation.IsConnectionTicketValid(connectionTicket) || expiresAt <= now) return false;
                // Sweeps before the capacity check so that expired entries free their slots for
                // this call.
                RemoveExpired(now);
                byte[] fingerprint = Fingerprint(connectionTicket);
                // A repeat call for a known attempt adds nothing; it returns true only when the
                // entry is still Active and both the expiry and the ticket match, e.g. the same
                // ticket with a later expiry returns false.
                if (_tickets.TryGetValue(attemptId, out TicketEntry existing))
                {
                    bool compatible = existing.State == TicketState.Active && existing.ExpiresAt == expiresAt &&
                        CryptographicOperations.FixedTimeEquals(existing.Fingerprint, fingerprint);
                    // The fresh fingerprint is not kept on this path, so it is wiped here.
                    CryptographicOperations.ZeroMemory(fingerprint);
                    return compatible;
                }
                // A full table refuses new attempts instead of evicting live ones.
                if (_tickets.Count >= _maximumAuthorizedTickets)
                {
                    CryptographicOperations.ZeroMemory(fingerprint);
                    return false;
                }
                // The entry takes ownership of the fingerprint array, so it is not zeroed here;
                // State starts as Active, the enum's default value.
                _tickets.Add(attemptId, new TicketEntry(fingerprint, expiresAt));
                return true;
            }
        }

        /// <summary>
        /// Expiry is checked before state, so an expired entry reports Expired and is removed even
        /// if it was already consumed or revoked.
        /// </summary>
        public ConnectionTicketConsumptionResult Consume(JoinAttemptId attemptId, string connectionTicket)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                DateTimeOffset now = _clock.UtcNow;
                if (attemptId.Value == Guid.Empty || !ContractValidation.IsConnectionTicketValid(connectionTicket)) return ConnectionTicketConsumptionResult.Rejected;
                if (!_tickets.TryGetValue(attemptId, out TicketEntry entry))
                {
                    // The full sweep runs only on a miss; on a hit, only the found entry's expiry
                    // is handled.
                    RemoveExpired(now);
                    return ConnectionTicketConsumptionResult.NotFound;
                }
                if (entry.ExpiresAt <= now)
                {
                    Remove(attemptId, entry);
                    return ConnectionTicketConsumptionResult.Expired;
                }
                // State is checked before hashing, and a revoked entry's fingerprint has already
                // been zeroed, so it is never compared.
                if (entry.State == TicketState.Revoked) return ConnectionTicketConsumptionResult.Revoked;
                if (entry.State == TicketState.Consumed) return ConnectionTicketConsumptionResult.AlreadyConsumed;
                byte[] fingerprint = Fingerprint(connectionTicket);
                bool matches = CryptographicOperations.FixedTimeEquals(entry.Fingerprint, fingerprint);
                CryptographicOperations.ZeroMemory(fingerprint);
                if (!matches) return ConnectionTicketConsumptionResult.Rejected;
                // The entry stays in the table, so a second Consume returns AlreadyConsumed until
                // the expiry removes it.
                entry.State = TicketState.Consumed;
                return ConnectionTicketConsumptionResult.Accepted;
            }
        }

        /// <summary>
        /// Returns false for unknown or just-expired attempts; a consumed entry can also be
        /// switched to Revoked, and the entry stays in the table until it expires.
        /// </summary>
        public bool Revoke(JoinAttemptId attemptId)
        {
            lock (_gate)
            {
                ThrowIfDisposed();
                RemoveExpired(_clock.UtcNow);
                if (!_tickets.TryGetValue(attemptId, out TicketEntry entry)) return false;
                entry.State = TicketState.Revoked;
                CryptographicOperations.ZeroMemory(entry.Fingerprint);
                return true;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // Wipes every stored fingerprint before clearing; a second Dispose returns at the
                // flag check.
                foreach (TicketEntry entry in _tickets.Values) CryptographicOperations.ZeroMemory(entry.Fingerprint);
                _tickets.Clear();
                CryptographicOperations.ZeroMemory(_fingerprintKey);
                _disposed = true;
            }
        }

        public override string ToString() => "[ConnectionTicketValidator: tickets and key redacted]";

        /// <summary>
        /// Hashes the ASCII bytes of the ticket with HMAC-SHA256 under the instance key, giving a
        /// 32-byte fingerprint; the temporary bytes are wiped in finally, even if hashing throws.
        /// </summary>
        private byte[] Fingerprint(string ticket)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(ticket);
            try
            {
                using (var hmac = new HMACSHA256(_fingerprintKey)) return hmac.ComputeHash(bytes);
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }

        private void RemoveExpired(DateTimeOffset now)
        {
            // ToArray takes a snapshot first, because removing from a Dictionary while enumerating
            // it throws.
            foreach (KeyValuePair<JoinAttemptId, TicketEntry> item in _tickets.Where(item => item.Value.ExpiresAt <= now).ToArray()) Remove(item.Key, item.Value);
        }

        private void Remove(JoinAttemptId attemptId, TicketEntry entry)
        {
            // Zeroes the array in place before dropping the entry, since the entry is the array's
            // only owner.
            CryptographicOperations.ZeroMemory(entry.Fingerprint);
            _tickets.Remove(attemptId);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ConnectionTicketValidator));
        }

        private sealed class TicketEntry
        {
            public TicketEntry(byte[] fingerprint, DateTimeOffset expiresAt)
            {
                Fingerprint = fingerprint;
                ExpiresAt = expiresAt;
            }

            public byte[] Fingerprint { get; }
            public DateTimeOffset ExpiresAt { get; }
            /// <summary>
            /// State is the only mutable part of an entry; the Fingerprint contents are zeroed in
            /// place rather than replaced.
            /// </summary>
            public TicketState State { get; set; }
        }

        private enum TicketState { Active, Consumed, Revoked }
    }
}
