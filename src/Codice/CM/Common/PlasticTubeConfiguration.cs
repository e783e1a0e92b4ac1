/*
 * Holds the user name, password and server for connecting to a tube server; the constructor copies
 * these from its arguments and always sets the port to TUBE_SERVER_PORT, 9999.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class PlasticTubeConfiguration
    {
        public string UserName;
        public string Password;
        public string Server;
        public int Port;

        public const int TUBE_SERVER_PORT = 9999;

        public PlasticTubeConfiguration(
            string userName,
            string password,
            string server)
        {
            UserName = userName;
            Password = password;
            Server = server;
            Port = TUBE_SERVER_PORT;
        }
    }
}
