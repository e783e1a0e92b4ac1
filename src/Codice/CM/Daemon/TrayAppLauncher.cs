namespace Codice.CM.Daemon
{
    public class TrayAppLauncher
    {
        /// <summary>
        /// Does nothing; kept so existing callers still compile.
        /// </summary>
        public static void Run()
        {
            // NOOP on .NET Core, left for compatibility reasons
        }

        public static void Stop()
        {
            // NOOP on .NET Core, left for compatibility reasons
        }
    }
}
