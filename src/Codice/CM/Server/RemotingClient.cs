/*
 * Sets up .NET Remoting on the client side. It writes an XML configuration to a temporary file and
 * passes that file to RemotingControl.ConfigureRemoting. The configuration has two client
 * channels, a TCP one named normal and an SSL one, each with the client sink provider and the
 * binary formatter.
 */
using System.IO;
using System.Runtime.Remoting;

namespace Codice.CM.Server
{
    internal static class RemotingClient
    {
        internal static void Init()
        {
            string tempFile = Path.GetTempFileName();
            try
            {
                string config =
@"<configuration>
    <system.runtime.remoting>
        <application>
            <channels>
                <channel type=""PlasticPipe.Remoting.Tcp.PlasticTcpChannel, plasticpipe"" name=""normal"">
                    <clientProviders>
                        <provider type=""PlasticPipe.Remoting.ClientSinkProvider, plasticpipe"" />
                        <formatter ref=""binary"" />
                    </clientProviders>
                </channel>
                <channel type=""PlasticPipe.Remoting.Tcp.Ssl.PlasticSecuredTcpChannel, plasticpipe"" >
                    <clientProviders>
                        <provider type=""PlasticPipe.Remoting.ClientSinkProvider, plasticpipe"" />
                        <formatter ref=""binary"" />
                    </clientProviders>
                </channel>
            </channels>
        </application>
    </system.runtime.remoting>
</configuration>";

                File.WriteAllText(tempFile, config);
                RemotingControl.ConfigureRemoting(tempFile);
            }
            finally
            {
                // Runs even when configuration throws, so the temporary file created by
                // GetTempFileName is removed in every case.
                File.Delete(tempFile);
            }
        }
    }
}
