/*
 * Estimates how far the local clock is ahead of the server's. Half the measured round trip is
 * subtracted from the server timestamp, and the result is taken from the local start time and
 * treated as ticks.
 */
using System;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication
{
    internal class ServerTimeSpanCalculator
    {
        private ServerTimeSpanCalculator()
        {
        }

        internal static TimeSpan CalculateSpan(IInfoHandler infoHandler)
        {
            long before = SystemDateTime.GetFullTimestamp();

            long serverTimestamp = infoHandler.GetUtcTimestamp();

            long roundTripDelay = SystemDateTime.GetFullTimestamp() - before;

            serverTimestamp = serverTimestamp - roundTripDelay / 2;

            // For example, before 1000, server 700 and after 1100 give a delay of 100, an adjusted
            // server time of 650 and a span of 350.
            long differenceInTicks = before - serverTimestamp;

            return new TimeSpan(differenceInTicks);
        }
    }
}
