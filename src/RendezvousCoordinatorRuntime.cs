/*
 * Supplies the coordinator's runtime parts: a clock pairing wall time with monotonic elapsed time,
 * a check on the caller's manager settings, and the exponential, jittered schedule for punch
 * introduction requests.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using LiteNetLib;

namespace DradeFen.Rendezvous.Client
{
    internal sealed class SystemRendezvousCoordinatorClock : IRendezvousCoordinatorClock
    {
        private readonly long _origin = Stopwatch.GetTimestamp();

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        /// <summary>
        /// Counts Stopwatch ticks since this clock was created, so elapsed time is unaffected by
        /// system clock changes.
        /// </summary>
        public TimeSpan Elapsed => TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - _origin) / (double)Stopwatch.Frequency);
    }

    internal static class RendezvousManagerGuard
    {
        internal static void Validate(NetManager manager, RendezvousNetListener networkEvents)
        {
            networkEvents.ValidateManager(manager);
            if (!manager.IsRunning)
            {
                throw new InvalidOperationException("The caller-owned LiteNetLib manager must be running.");
            }
            // Synchronized dispatch is required because the coordinator's handlers expect to run
            // inside its own Poll.
            if (!manager.NatPunchEnabled || manager.UnsyncedEvents || manager.NatPunchModule.UnsyncedEvents)
            {
                throw new InvalidOperationException("The caller-owned manager must enable NAT punching and synchronized event dispatch.");
            }
        }
    }

    internal sealed class RendezvousPunchRetrySchedule
    {
        private readonly RendezvousCoordinatorOptions _options;
        private readonly IRendezvousCoordinatorClock _clock;

        public RendezvousPunchRetrySchedule(
            RendezvousCoordinatorOptions options,
            IRendezvousCoordinatorClock clock)
        {
            _options = options;
            _clock = clock;
            NextRequestAt = TimeSpan.Zero;
        }

        public int RequestsSent { get; private set; }
        public TimeSpan NextRequestAt { get; private set; }
        public bool IsExhausted => RequestsSent >= _options.MaximumPunchRequests;
        public bool IsDue(TimeSpan elapsed) => elapsed >= NextRequestAt;

        public void RecordRequest()
        {
            // The delay doubles for each earlier request, up to the cap. With 200 ms initial and 2
            // s maximum, the base delays are 200, 400, 800, 1600 and then 2000 ms.
            var exponent = Math.Min(RequestsSent, 30);
            RequestsSent++;
            var baseMilliseconds = Math.Min(
                _options.InitialPunchRetryDelay.TotalMilliseconds * Math.Pow(2d, exponent),
                _options.MaximumPunchRetryDelay.TotalMilliseconds);
            if (_options.JitterRatio > 0d)
            {
                Span<byte> buffer = stackalloc byte[1];
                RandomNumberGenerator.Fill(buffer);
                var unit = buffer[0] / 255d;
                // One random byte gives a factor from 1 − r to 1 + r. With r = 0.2, a 200 ms base
                // becomes 160 to 240 ms, and the result is never above the maximum.
                var centered = (1d - _options.JitterRatio) + (2d * _options.JitterRatio * unit);
                baseMilliseconds = Math.Min(baseMilliseconds * centered, _options.MaximumPunchRetryDelay.TotalMilliseconds);
            }
            NextRequestAt = _clock.Elapsed + TimeSpan.FromMilliseconds(baseMilliseconds);
        }
    }
}
