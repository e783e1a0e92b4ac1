/*
 * Wraps a TLS connection to a tube server. Connect opens the socket with NoDelay and authenticates
 * an SslStream against the host. Reader and Writer expose binary wrappers over that stream for the
 * packet classes. Connect must run before Reader or Writer is first used, because each binds to
 * the stream on first access and keeps it.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

using PlasticPipe.Client;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    public class TubeTcpClient
    {
        internal SslStream SslStream { get { return mSslStream; } }

        public BinaryReader Reader
        {
            get
            {
                if (mBinaryReader == null)
                    mBinaryReader = new PlasticBinaryReader(mSslStream);

                return mBinaryReader;
            }
        }

        public PlasticBinaryWriter Writer
        {
            get
            {
                if (mBinaryWriter == null)
                    mBinaryWriter = new PlasticBinaryWriter(mSslStream);

                return mBinaryWriter;
            }
        }

        public void Connect(IPAddress ipAddress, int port, string host,
            int connTimeoutMillisec)
        {
            mReusableTcpClient = ReusableTcpClient.ConnectTo(
                ipAddress, port, host, connTimeoutMillisec);

            mReusableTcpClient.Client.NoDelay = true;

            // The true argument leaves the socket's stream open when the SslStream is disposed.
            // Certificates are checked by TubeSslCertificateValidator.
            mSslStream = new SslStream(
                mReusableTcpClient.GetStream(), true,
                new RemoteCertificateValidationCallback(
                    TubeSslCertificateValidator.Validate));
            mSslStream.AuthenticateAsClient(host);
        }

        public void Close()
        {
            // The socket is closed only while still connected. The writer is closed only on
            // Windows, and the reader whenever it was created.
            if (mReusableTcpClient != null && mReusableTcpClient.Connected)
            {
                mReusableTcpClient.Close();
            }

            if (mBinaryWriter != null &&
                Codice.Utils.PlatformIdentifier.IsWindows())
                mBinaryWriter.Close();

            if(mBinaryReader != null)
                mBinaryReader.Close();
        }

        BinaryReader mBinaryReader;
        PlasticBinaryWriter mBinaryWriter;

        ReusableTcpClient mReusableTcpClient;
        SslStream mSslStream;
    }
}
