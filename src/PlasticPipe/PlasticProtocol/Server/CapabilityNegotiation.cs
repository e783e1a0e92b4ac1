/*
 * Runs the server side of connection setup, in this order: check the client's protocol version,
 * start TLS if the client asked for it, send the server's own commands (forced SSL, LZ4), write a
 * finish byte, then answer client commands until one carries the finish flag. Reader and writer
 * are passed by ref because each new SSL, LZ4 or buffering layer pushed onto the StreamStack
 * replaces them with new objects over the stack. Callers must keep using the returned pair.
 * Failures throw, after logging or sending an error byte to the client where the code does so.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticPipe.PlasticProtocol.Lz4;
using PlasticPipe.PlasticProtocol.Messages;


namespace PlasticPipe.PlasticProtocol.Server
{
    public static class CapabilityNegotiation
    {
        /// <summary>
        /// Per-address policy for forcing SSL; passing null to Negotiate disables forcing for every
        /// client.
        /// </summary>
        public interface IEnforceSslForClient
        {
            bool Match(string clientAddress);
        }

        public static void Negotiate(
            StreamStack st, ref PlasticBinaryReader reader, ref PlasticBinaryWriter writer,
            ClientCapabilitiesMessage clientCapabilities, FlexibleBufferPool lz4BufferPool,
            string clientAddress, X509Certificate cert, IEnforceSslForClient enforceSsl,
            out bool bRetryWriteMethod)
        {
            bRetryWriteMethod = false;

            // A nonzero version is logged and answered with the supported-version bytes, but
            // negotiation then carries on. SkipNegotiation is only honoured when the version is 0.
            if (clientCapabilities.GetVersion() != 0)
            {
                string proto_err =
                    string.Format(
                        "The Plastic Protocol version [{0}] sent by client [{1}] is not " +
                        "supported by this server. Will send to the client the max supported version.",
                        clientCapabilities.GetVersion(), clientAddress);
                mLog.Error(proto_err);

                SendSupportedVersion(writer, clientAddress);
            }
            else if (clientCapabilities.SkipNegotiation())
            {
                return;
            }

            if (clientCapabilities.StartSsl())
            {
                // A client asking for SSL on a server without a certificate is refused by
                // throwing.
                if (cert == null)
                    throw new Exception(
                        "Client requires SSL but no certificate available");

                // On return, reader and writer sit on a buffered layer over the new SslStream.
                ProcessStartSslCapability(st, ref reader, ref writer, cert);
            }

            NegotiateServerCommands(
                st, ref reader, ref writer, clientAddress, cert, enforceSsl, clientCapabilities,
                lz4BufferPool);

            NegotiateClientCommands(reader, writer, clientAddress, out bRetryWriteMethod);
        }

        static void ProcessStartSslCapability(
            StreamStack st, ref PlasticBinaryReader reader, ref PlasticBinaryWriter writer,
            X509Certificate cert)
        {
            StartSslAsServer(st, cert, out reader, out writer);
        }

        static void NegotiateServerCommands(
            StreamStack st, ref PlasticBinaryReader reader, ref PlasticBinaryWriter writer,
            string clientAddress, X509Certificate cert, IEnforceSslForClient enforceSsl,
            ClientCapabilitiesMessage clientCapabilities, FlexibleBufferPool lz4BufferPool)
        {
            // Forced SSL comes before LZ4, so when both apply the LZ4 layer is stacked above the
            // SSL layer.
            AskClientToStartSsl(st, ref reader, ref writer,
                clientAddress, cert, enforceSsl);

            if (lz4BufferPool != null)
            {
                AskClientToStartLz4(st, ref reader, ref writer, clientCapabilities, lz4BufferPool);
            }

            // The finish byte goes through the writer from GetNonBufferedWriter and is flushed,
            // ending the server's command list.
            PlasticBinaryWriter unbufferedWriter =
                StreamStack.GetNonBufferedWriter(writer);

            // NoCommand with the finish flag set tells the client that the server has no further
            // commands.
            byte negotiationDone = NegotiationCommand.SetFinishFlag(
                NegotiationCommand.Command.NoCommand);

            unbufferedWriter.WriteByte(negotiationDone);
            unbufferedWriter.Flush();
        }

        static void AskClientToStartLz4(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            ClientCapabilitiesMessage clientCapabilities, FlexibleBufferPool lz4BufferPool)
        {
            // LZ4 is only requested from clients that advertised support for it.
            if (!clientCapabilities.SupportsLz4())
                return;

            // Command: start lz4 encoding
            writer.WriteByte(6);
            writer.Flush();

            // Unstack the PlasticBufferedStream added previously with the
            // buffer pool. For the LZ4 compression a different pool needs
            // to be used (LZ4 wants all bytes to be written).
            if (st.Top() is PlasticBufferedStream)
            {
                // Bytes already read ahead into the buffer came from the layer below LZ4;
                // unstacking now would lose them, so negotiation aborts instead.
                if ((st.Top() as PlasticBufferedStream).GetBufferedBytesLeftToRead() > 0)
                    throw new Exception("LZ4 negotiation aborted, there are bytes pending to be read");

                (st.Top() as PlasticBufferedStream).EnsureBufferReleased();
                st.Unstack();
            }

            // The LZ4 layer wraps whatever is now on top (raw or SSL), using the caller's pool. A
            // shared-pool buffered layer of BUFFER_SIZE then goes above it.
            PlasticLz4Stream lz4Stream = new PlasticLz4Stream(st.Top(), lz4BufferPool);
            st.Stack(lz4Stream);
            st.Stack(PlasticBufferedStream.WithBufferPool(
                lz4Stream, FlexibleBufferPool.Shared, BUFFER_SIZE));

            // Both the caller's reader and writer are replaced so that later traffic passes
            // through the LZ4 and buffer layers.
            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);

            // Lz4 successfully started in server (this could fail, so we need
            // to wait for the client response).
            byte lz4DoneCommand = reader.ReadByte();

            // 7 is the only acknowledgement accepted; any other byte throws and ends the
            // connection setup.
            if (lz4DoneCommand != 7)
                throw new Exception("LZ4 negotiation failed");
        }

        static void AskClientToStartSsl(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            string clientAddress, X509Certificate cert,
            IEnforceSslForClient enforceSsl)
        {
            if (enforceSsl == null)
                return;

            if (!enforceSsl.Match(clientAddress))
                return;

            // Command: force ssl
            writer.WriteByte(4);
            // The command is flushed before the handshake so the client sees it and can start its
            // side of TLS.
            writer.Flush();

            try
            {
                StartSslAsServer(st, cert, out reader, out writer);
            }
            catch (System.IO.IOException ex)
            {
                mLog.ErrorFormat(
                    "Error trying to force SSL to client {0}. Connection will be rejected. " +
                    "Error: {1}.",
                    clientAddress, ex.Message);
                // The failure is logged with the client address, then rethrown so the caller
                // rejects the connection.
                throw;
            }
        }

        static void NegotiateClientCommands(
            PlasticBinaryReader reader, PlasticBinaryWriter writer,
            string clientAddress, out bool bRetryWriteMethod)
        {
            bRetryWriteMethod = false;

            // Each pass reads one command byte. After it is handled, a set finish flag in that
            // byte ends the loop, so a finishing command still runs first.
            while (true)
            {
                byte command = reader.ReadByte();

                switch (NegotiationCommand.GetCommand(command))
                {
                    case NegotiationCommand.Command.NoCommand:
                        break;
                    case NegotiationCommand.Command.SupportsCommand:
                        // A support query carries one more byte naming the command; the answer is
                        // a flushed bool the client waits for.
                        byte cmdToCheck = reader.ReadByte();
                        if (NegotiationCommand.IsValid(cmdToCheck))
                            writer.WriteBool(true);
                        else
                            writer.WriteBool(false);
                        writer.Flush();
                        break;
                    case NegotiationCommand.Command.ServerActivateRetryWrite:
                        // The flag is only handed back to the caller through the out parameter.
                        bRetryWriteMethod = true;
                        break;
                    default:
                        // An unknown command is reported to the client as an error with the finish
                        // flag set, then thrown here.
                        string uknown_command =
                            string.Format(
                                "The command [{0}] received from client [{1}] is not supported by this server",
                                command, clientAddress);

                        SendErrorMessage(writer, uknown_command);

                        throw new Exception(uknown_command);
                }

                if (NegotiationCommand.IsDone(command))
                    break;
            }
        }

        static void StartSslAsServer(
            StreamStack st,
            X509Certificate cert,
            out PlasticBinaryReader reader,
            out PlasticBinaryWriter writer)
        {
            SslStream sslStream = st.CreateSslStream();
            // Uses the standard SslStream server handshake: no client certificate is requested and
            // certificate revocation is not checked.
            sslStream.AuthenticateAsServer(cert, false, TLS_SUPPORTED_PROTOCOLS, false);

            st.Stack(sslStream);

            // A buffered layer of BUFFER_SIZE from the shared pool is pushed above the SslStream.
            st.Stack(PlasticBufferedStream.WithBufferPool(
                st.Top(), FlexibleBufferPool.Shared, BUFFER_SIZE));

            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);
        }

        static void SendErrorMessage(PlasticBinaryWriter writer, string errorMsg)
        {
            // Reassigning the parameter only changes this method's local copy; the caller's writer
            // is untouched.
            writer = StreamStack.GetNonBufferedWriter(writer);

            byte errorForReal = NegotiationCommand.SetFinishFlag(NegotiationCommand.Command.Error);

            writer.WriteByte(errorForReal);
            writer.WriteString(errorMsg);
            writer.Flush();
        }

        static void SendSupportedVersion(PlasticBinaryWriter writer, string clientAddress)
        {
            try
            {
                writer = StreamStack.GetNonBufferedWriter(writer);

                // Writes two fixed bytes and flushes; a failure is logged with the client address
                // and rethrown.
                writer.WriteByte(2);
                writer.WriteByte(0);
                writer.Flush();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error trying to send the max supported version to client {0}. {1}",
                    clientAddress, ex.Message);
                throw;
            }
        }

        #region constants

        /// <summary>
        /// Any of TLS 1.0, 1.1, 1.2 or 1.3 may be negotiated during the handshake.
        /// </summary>
        const SslProtocols TLS_SUPPORTED_PROTOCOLS =
            SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;

        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes per buffered layer, above either SSL or LZ4.
        /// </summary>
        const int BUFFER_SIZE = 2 * 1024 * 1024;

        #endregion

        #region members
        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        #endregion
    }
}
