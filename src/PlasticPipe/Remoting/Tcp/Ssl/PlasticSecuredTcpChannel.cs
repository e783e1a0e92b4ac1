/*
 * SetPlasticProtocolServer returns at once without storing or using the given server.
 */
using PlasticPipe.PlasticProtocol.Server;

namespace PlasticPipe.Remoting.Tcp.Ssl
{
    public class PlasticSecuredTcpChannel
    {
        public void SetPlasticProtocolServer(ServerBasedOnTcpSocket server)
        {
            return;
        }
    }
}
