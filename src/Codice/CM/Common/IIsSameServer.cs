/*
 * Maps a server string to a Guid and checks whether servers are the same.
 */
using System;

namespace Codice.CM.Common
{
    public interface IIsSameServer
    {
        Guid GetServerId(string server);
        bool IsSameServer(string server);
        bool AreSameServer(string serverA, string serverB);
    }
}
