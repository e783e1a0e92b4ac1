/*
 * SetPlasticProtocolServer accepts a server and does nothing with it.
 */
using PlasticPipe.PlasticProtocol.Server;

namespace PlasticPipe.Remoting.Tcp
{
    public class PlasticTcpChannel
    {
        public void SetPlasticProtocolServer(ServerBasedOnTcpSocket server)
        {
        }
    }
}
