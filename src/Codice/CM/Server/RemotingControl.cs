using System.Runtime.Remoting;

namespace Codice.CM.Server
{
    internal static class RemotingControl
    {
        /// <summary>
        /// Exposing internal API to initialize remoting configuration.
        /// </summary>
        /// <param name="fileName">Remoting configuration file as a .config</param>
        internal static void ConfigureRemoting(string fileName)
        {
            // Must run before Configure.
            RemotingHack.FixRemotingConfiguration();
            // The second argument turns off custom error mode checking.
            RemotingConfiguration.Configure(fileName, false);
        }
    }
}
