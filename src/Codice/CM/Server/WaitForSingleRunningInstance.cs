/*
 * Polls every 50 ms until at most one instance reports running. It returns false once the elapsed
 * time exceeds the timeout.
 */
using System;
using System.Threading;

namespace Codice.CM.Server
{
    public static class WaitForSingleRunningInstance
    {
        public interface IGetRunningInstances
        {
            int Get();
        }

        internal static bool TryWait(TimeSpan timeout, IGetRunningInstances getRunningInstances)
        {
            DateTime start = DateTime.UtcNow;

            while (getRunningInstances.Get() > 1)
            {
                // The timeout is checked only while more than one instance runs. With a count
                // already at one or less, the method returns true at once, even for a zero
                // timeout.
                if (DateTime.UtcNow.Subtract(start) > timeout)
                    return false;

                Thread.Sleep(50);
            }

            return true;
        }
    }
}
