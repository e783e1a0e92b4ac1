/*
 * On Windows, turns on loopback fast path for a socket by sending an input value of 1 through
 * IOControl. A failure is logged, and a static flag then skips every later attempt for all sockets
 * in the process.
 */
using System;
using System.Net.Sockets;

using Codice.Utils;

namespace PlasticPipe
{
    public static class EnableTcpFastPath
    {
        public static void Enable(Socket s)
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            if (mbDontTryToEnableAgain)
                return;

            // BitConverter gives the int 1 as four bytes in machine byte order, which is the input
            // buffer IOControl receives.
            Byte[] byIn = BitConverter.GetBytes(1);

            try
            {
                s.IOControl(IOCONTROL_FASTPATH, byIn, null);
                mLog.Info("Tcp Fast Path enabled");
            }
            catch (SystemException e)
            {
                // Set before logging, so one failed socket stops the process from retrying on
                // later sockets.
                mbDontTryToEnableAgain = true;
                mLog.ErrorFormat("Setting Loopback Fast Path Failed. {0}", e.Message);
            }
        }

        const int IOCONTROL_FASTPATH = unchecked((int)0x98000010);

        static bool mbDontTryToEnableAgain = false;
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("networkserver");
    }
}
