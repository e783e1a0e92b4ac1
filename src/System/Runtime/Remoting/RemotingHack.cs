/*
 * Both FixRemotingConfiguration and Configure have empty bodies, so calling them has no effect.
 */
namespace System.Runtime.Remoting
{
    public static class RemotingHack
    {
        public static void FixRemotingConfiguration()
        {
        }
    }

    public class RemotingConfiguration
    {
        public static void Configure(string filename, bool ensureSecurity)
        {
        }
    }
}
