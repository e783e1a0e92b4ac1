/*
 * Every method returns immediately without acting on its arguments. IsConnectedToPlasticTube
 * always reports false, so callers always see the channel as not connected to the tube.
 */
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.Client;

namespace PlasticPipe.Remoting.Tcp
{
    public static class TubeServerChannel
    {
        public static void Initialize(ServerBasedOnTcpSocket socketServer, int timeout, DnsResolveNameToIp nameToIp)
        {
            return;
        }

        public static void ConnectToPlasticTube(int timeout)
        {
            return;
        }

        public static void DisconnectFromPlasticTube()
        {
            return;
        }

        public static bool IsConnectedToPlasticTube()
        {
            return false;
        }
    }
}
