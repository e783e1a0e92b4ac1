/*
 * Runs the client side of the connection handshake. The client sends a capabilities message, then
 * obeys the server's negotiation commands until the server marks one as its last, then sends its
 * own commands, ending with a finish-flagged byte. The two public entry points differ in what they
 * advertise: NegotiateStartSsl wraps the connection in SSL right after sending capabilities, while
 * Negotiate stays plain unless the server asks for SSL inside the command loop. Either one may
 * stack an LZ4 stream on the connection when a buffer pool was passed and the server agrees.
 */
using System;
using System.IO;

using PlasticPipe.PlasticProtocol.Messages;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Client
{
    public static class CapabilityNegotiation
    {
        /// <summary>
        /// Thrown only when the first read of a server command fails with IOException; errors the
        /// server reports and unknown commands raise a plain Exception instead.
        /// </summary>
        public class CannotNegotiateException : Exception
        {
            public CannotNegotiateException(string msg)
                : base(msg)
            {
            }
        }

        public static void Negotiate(
            PlasticServer server,
            ClientTransport.IPlasticProtocolClientConnection conn,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool)
        {
            // Test mode writes a capabilities message asking to skip negotiation, then returns
            // without flushing and without reading any reply.
            if (SkipNegotiationForNUnitTests)
            {
                ClientCapabilitiesMessage clientCapabilitiesMsg =
                    ClientCapabilitiesMessage.CreateForClient.Create(
                        ClientCapabilitiesMessage.BasicClientCapabilities.SkipNegotiation,
                        ClientCapabilitiesMessage.ZipOptions.None);

                clientCapabilitiesMsg.Write(conn.GetWriter());

                return;
            }

            ClientCapabilitiesMessage.ZipOptions zipOptions =
                ClientCapabilitiesMessage.ZipOptions.None;
            // LZ4 is offered only when a buffer pool is given, because that pool is what
            // PlasticLz4Stream draws its buffers from if the server accepts.
            if (lz4BufferPool != null)
                zipOptions = ClientCapabilitiesMessage.ZipOptions.Lz4;

            ClientCapabilitiesMessage clcMsg =
                ClientCapabilitiesMessage.CreateForClient.Create(
                    ClientCapabilitiesMessage.BasicClientCapabilities.None,
                    zipOptions);

            clcMsg.Write(conn.GetWriter());
            // The flush must come before the blocking read in NegotiateServerCommands, or the
            // capabilities could sit in the writer's buffer while both sides wait.
            conn.GetWriter().Flush();

            NegotiateServerCommands(server, conn, lz4BufferPool);

            NegotiateClientCommands(server, bRetryWriteMethod, conn.GetReader(), conn.GetWriter());

            // Without this flush, the client's final command byte stays buffered until the writer
            // is next flushed.
            if (FlushNegotiationForNUnitTests)
            {
                conn.GetWriter().Flush();
            }
        }

        public static void NegotiateStartSsl(
            PlasticServer server,
            ClientTransport.IPlasticProtocolClientConnection conn,
            bool bRetryWriteMethod,
            FlexibleBufferPool lz4BufferPool)
        {
            // when negotiating in SSL the zip must be done in NegotiateStartSsl

            ClientCapabilitiesMessage.ZipOptions zipOptions =
                ClientCapabilitiesMessage.ZipOptions.None;
            if (lz4BufferPool != null)
                zipOptions = ClientCapabilitiesMessage.ZipOptions.Lz4;

            // Send capabilities to server
            ClientCapabilitiesMessage clientCapabilitiesMsg =
                ClientCapabilitiesMessage.CreateForClient.Create(
                    ClientCapabilitiesMessage.BasicClientCapabilities.StartSsl,
                    zipOptions);

            clientCapabilitiesMsg.Write(conn.GetWriter());
            conn.GetWriter().Flush();

            // Negotiate on SSL
            conn.StackStream(s => StartSsl.Start(server, s));

            // By now the SSL layer is stacked, so every server command, and any LZ4 layer added
            // later, runs over it.
            NegotiateServerCommands(server, conn, lz4BufferPool);

            NegotiateClientCommands(server, bRetryWriteMethod,
                conn.GetReader(), conn.GetWriter());

            if (FlushNegotiationForNUnitTests)
            {
                conn.GetWriter().Flush();
            }
        }

        private static void NegotiateServerCommands(
            PlasticServer server,
            ClientTransport.IPlasticProtocolClientConnection conn,
            FlexibleBufferPool lz4BufferPool)
        {
            byte serverResponse = 0;

            // Each pass reads one command byte. After that command is handled, the same raw byte
            // is tested for the finish flag, so the server's last command is both processed and
            // ends the loop.
            while (true)
            {
                try
                {
                    // Only this read is guarded. An IOException here is taken as the server
                    // closing the socket or not speaking this protocol, and it becomes
                    // CannotNegotiateException; reads of command payloads below pass their errors
                    // on unchanged.
                    serverResponse = conn.GetReader().ReadByte();
                }
                catch (IOException ex)
                {
                    mLog.ErrorFormat(
                        "Error receiving negotiation command from server {0} after sending capabilities. " + 
                        "Most likely the server does not support Plastic Protocol. {1}",
                        server.OriginalUrl,
                        ex.Message);

                    // error, server closed socket or does not speak the same language
                    throw new CannotNegotiateException(
                        string.Format("Unable to negotiate connection with server {0}. " +
                        "Most likely the server does not support the new Plastic Protocol. {1}",
                        server.OriginalUrl,
                        ex.Message));
                }

                NegotiationCommand.Command command =
                    NegotiationCommand.GetCommand(serverResponse);

                switch (command)
                {
                    case NegotiationCommand.Command.Error:
                        // The error text follows the command byte, and the connection is cancelled
                        // before throwing.
                        string errorFromServer = conn.GetReader().ReadString();

                        string msg = string.Format("Error happened during connection negotiation with " +
                            "server {0}. {1}",
                            server.OriginalUrl,
                            errorFromServer);

                        mLog.ErrorFormat(msg);

                        if (conn != null)
                            conn.Cancel();

                        throw new Exception(msg);

                    case NegotiationCommand.Command.MaxVersionSupportedByServer:
                        // The value is only logged; it is read so the stream stays in step with
                        // the server.
                        byte maxVersion = conn.GetReader().ReadByte();

                        mLog.InfoFormat("Server said the maximum supported version is {0}",
                            maxVersion);

                        break;

                    case NegotiationCommand.Command.SupportsCommand:
                        byte commandToCheck = conn.GetReader().ReadByte();

                        mLog.InfoFormat("Server asked if command {0} is supported",
                            commandToCheck);

                        // The reply is one boolean, from NegotiationCommand.IsValid on the asked
                        // code. It is flushed at once because the server is waiting for it.
                        conn.GetWriter().WriteBool(NegotiationCommand.IsValid(commandToCheck));
                        conn.GetWriter().Flush();
                        break;

                    case NegotiationCommand.Command.ClientPleaseStartSsl:
                        mLog.InfoFormat("Server asked to switch to SSL");
                        conn.StackStream(s => StartSsl.Start(server, s));
                        break;

                    case NegotiationCommand.Command.ClientPleaseStartLz4:
                        mLog.InfoFormat("Server confirms to use LZ4 compression");

                        // The LZ4 layer is stacked before the acknowledgement is written, so the
                        // ServerActivateZip byte itself goes out through PlasticLz4Stream as a
                        // framed chunk.
                        conn.StackStream(s => new Lz4.PlasticLz4Stream(s, lz4BufferPool));

                        conn.GetWriter().WriteByte(
                            (byte)NegotiationCommand.Command.ServerActivateZip);

                        conn.GetWriter().Flush();

                        break;

                    // Any command without a case above cancels the connection and throws.
                    default:
                        string msgFromServer = string.Format("Unknown command received from server {0}. {1}",
                            server.OriginalUrl,
                            NegotiationCommand.GetCommand(serverResponse));

                        mLog.ErrorFormat(msgFromServer);

                        if (conn != null)
                            conn.Cancel();

                        throw new Exception(msgFromServer);

                    // NoCommand carries no payload; with the finish flag set, it just ends the
                    // loop.
                    case NegotiationCommand.Command.NoCommand:
                        break;
                }

                // Is server done with negotiation?
                if (NegotiationCommand.IsDone(serverResponse))
                    return;
            }
        }


        static void NegotiateClientCommands(
            PlasticServer server,
            bool bCheckServerSupportForWriteMethodRetry,
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer)
        {
            // When retry support is not needed, the client's whole turn is one NoCommand byte with
            // the finish flag set.
            if (!bCheckServerSupportForWriteMethodRetry)
            {
                writer.WriteByte(NegotiationCommand.SetFinishFlag(
                    NegotiationCommand.Command.NoCommand));
                return;
            }

            writer.WriteByte(
                (byte)NegotiationCommand.Command.SupportsCommand);

            writer.WriteByte(
                (byte)NegotiationCommand.Command.ServerActivateRetryWrite);

            writer.Flush();

            // The server answers SupportsCommand with a boolean. False means a failed write call
            // could not be retried, so the connection attempt fails here.
            if (!reader.ReadBoolean())
            {
                throw new Exception(
                    string.Format("Server {0} doesn't support write method retry using " +
                                  "Plastic Protocol. The connection to the server failed " +
                                  "but it can't be retried",
                                  server.OriginalUrl));
            }

            // Sent with the finish flag, this byte ends the client's turn; no reply is read after
            // it.
            writer.WriteByte(
                NegotiationCommand.SetFinishFlag(
                    NegotiationCommand.Command.ServerActivateRetryWrite));
        }

        /// <summary>
        /// Test-only switches, static and therefore shared by every connection in the process.
        /// </summary>
        public static bool SkipNegotiationForNUnitTests = false;
        public static bool FlushNegotiationForNUnitTests = false;

        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
