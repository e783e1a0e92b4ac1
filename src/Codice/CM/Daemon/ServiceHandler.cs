using Codice.CM.Server;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Daemon
{
    public class ServiceHandler
    {
        /// <summary>
        /// Does nothing; kept so existing callers still compile.
        /// </summary>
        public static void NotifyMessage(string message, string caption)
        {
            // NOOP on .NET Core, left for compatibility reasons
        }

        public static void LaunchService(
            ISystemRunner runner,
            string serviceName,
            ProcessChannel watchdogChannel)
        {
            // NOOP on .NET Core, left for compatibility reasons
        }

        /// <summary>
        /// Always returns false and leaves returnValue unchanged.
        /// </summary>
        public static bool ManageService(
            string serviceName,
            string serviceLocation,
            string[] args,
            ref int returnValue)
        {
            // NOOP on .NET Core, left for compatibility reasons
            return false;
        }
    }
}
