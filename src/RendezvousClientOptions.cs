/*
 * Holds retry and timeout settings for the HTTP transport: by default two retries, a five-second
 * per-request timeout, and 200 ms to 2 s backoff with 20% jitter. Validate rejects values outside
 * fixed bounds before the transport copies them.
 */
using System;

namespace DradeFen.Rendezvous.Client
{
    public sealed class RendezvousClientOptions
    {
        public int MaximumSafeRetries { get; set; } = 2;
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromMilliseconds(200);
        public TimeSpan MaximumRetryDelay { get; set; } = TimeSpan.FromSeconds(2);
        public double JitterRatio { get; set; } = 0.2;

        internal void Validate()
        {
            // All bounds are checked in one expression, so the exception names the options type
            // rather than the bad property; for example, MaximumSafeRetries = 6 or JitterRatio =
            // 1.5 both throw.
            if (MaximumSafeRetries is < 0 or > 5 ||
                RequestTimeout <= TimeSpan.Zero || RequestTimeout > TimeSpan.FromSeconds(30) ||
                InitialRetryDelay < TimeSpan.Zero || MaximumRetryDelay < InitialRetryDelay ||
                MaximumRetryDelay > TimeSpan.FromSeconds(30) ||
                JitterRatio is < 0 or > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(RendezvousClientOptions));
            }
        }
    }
}
