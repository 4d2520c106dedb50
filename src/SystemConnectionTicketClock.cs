/*
 * Supplies the ticket validator's current time from the system UTC clock.
 */
using System;

namespace DradeFen.Rendezvous.Client
{
    internal sealed class SystemConnectionTicketClock : IConnectionTicketClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
