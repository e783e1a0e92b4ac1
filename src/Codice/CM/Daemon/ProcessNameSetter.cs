namespace Codice.CM.Daemon
{
    public class ProcessNameSetter
    {
        /// <summary>
        /// Does nothing; kept so existing callers still compile.
        /// </summary>
        public static void SetProcessName(string name)
        {
            // NOOP on .NET Core, left for compatibility reasons
        }
    }
}
