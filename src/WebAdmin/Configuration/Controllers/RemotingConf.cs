/*
 * Reads and writes the remoting channel file that lists the server's listening ports. Parse finds
 * each single-line channel opening tag with regular expressions and sorts it into TCP, SSL or UDT
 * by the text of its type. It also pulls out older tuning values, such as thread counts, buffer
 * sizes and an abort flag, from anywhere in the file. BuildFileContent does the reverse: it writes
 * a complete configuration document from a NetworkConfigurationModel, with the same provider block
 * in every channel. MigrateOldRemotingParameters copies the older values into the server
 * configuration file through ServerConfigDataFile, without overwriting values already set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Codice.CM.Server;
using Codice.Utils;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers
{
    internal static class RemotingConf
    {
        /// <summary>
        /// Ports found by Parse, one list per channel kind, in the order their tags appear in the
        /// file. The lists are empty when the file is absent or empty.
        /// </summary>
        internal class ParseResult
        {
            internal List<Port> TcpPorts = new List<Port>();
            internal List<SslPort> SslPorts = new List<SslPort>();
            internal List<Port> UdtPorts = new List<Port>();
        }

        /// <summary>
        /// Tuning values read from the remoting file. A null field means the property was missing
        /// or could not be parsed as its type.
        /// </summary>
        internal class ObsoleteProperties
        {
            internal int? MinWorkerThreads;
            internal int? MaxWorkerThreads;
            internal bool? AbortRequestIfSocketCloses;
            internal int? TreeBufferSizeInMB;
            internal int? BlobBufferPoolCount;

            /// <summary>
            /// True only when none of the five values was found, so there is nothing to migrate.
            /// </summary>
            internal bool IsEmpty()
            {
                return !MinWorkerThreads.HasValue &&
                    !MaxWorkerThreads.HasValue &&
                    !AbortRequestIfSocketCloses.HasValue &&
                    !TreeBufferSizeInMB.HasValue &&
                    !BlobBufferPoolCount.HasValue;
            }
        }

        /// <summary>
        /// Bind value for all interfaces. ParseChannel stores it when a channel has no bindTo, and
        /// GetPortProperties then omits the bindTo attribute, so reading and writing the file keeps
        /// this point unchanged.
        /// </summary>
        internal const string BIND_TO_ANY = "any";

        /// <summary>
        /// A dot does not match a newline, so each match runs from "&lt;channel " to the last
        /// "&gt;" on the same line. A channel tag must keep all its attributes on one line to be
        /// found, and the templates below do so.
        /// </summary>
        private const string CHANNEL_REGEX = "<channel .+>";

        /// <summary>
        /// Templates for BuildFileContent. They use CRLF line endings and put each channel tag on a
        /// single line, so Parse can read the result back.
        /// </summary>
        private const string CHANNELS_OPENING =
            "<configuration>" + "\r\n" +
            "    <system.runtime.remoting>" + "\r\n" +
            "        <application>" + "\r\n" +
            "            <channels>";

        /// <summary>
        /// Format string for AppendChannel: {0} takes the port attributes and {1} the channel name.
        /// </summary>
        private const string TCP_CHANNEL_OPENING =
            "\r\n" +
            "                <channel type=\"Codice.Channels.PlasticTcpChannel,plastictcpchannel\" {0} name=\"{1}\">";

        private const string SSL_CHANNEL_OPENING =
            "\r\n" +
            "                <channel type=\"Codice.Channels.PlasticSecuredTcpChannel,plastictcpchannel\" {0} name=\"{1}\">";

        private const string UDT_CHANNEL_OPENING =
            "\r\n" +
            "                <channel type=\"Codice.Channels.UdtChannel,plastictcpchannel\" {0} name=\"{1}\">";

        private const string PROVIDERS =
            "\r\n" +
            "                    <serverProviders>\r\n" +
            "                        <formatter type = \"PlasticPipe.Remoting.PlasticBinaryServerFormatterSinkProvider, plasticpipe\" typeFilterLevel=\"Full\" Compression=\"sinklevel\" SerializationObjectsAtSink=\"true\" />\r\n" +
            "                        <provider type = \"Codice.CM.Server.ExceptionTracerSinkProvider, servercommon\" />\r\n" +
            "                    </serverProviders>\r\n" +
            "                    <clientProviders>\r\n" +
            "                        <provider type=\"PlasticPipe.Remoting.ClientSinkProvider, plasticpipe\" />\r\n" +
            "                        <formatter ref=\"binary\" />\r\n" +
            "                    </clientProviders>";

        private const string CHANNEL_CLOSING =
            "\r\n" +
            "                </channel>";

        private const string CHANNELS_CLOSING =
            "\r\n" +
            "            </channels>" + "\r\n" +
            "        </application>" + "\r\n" +
            "    </system.runtime.remoting>" + "\r\n" +
            "</configuration>";

        /// <summary>
        /// When the file is missing or empty, obsoleteProperties stays null, unlike
        /// GetObsoleteProperties, which returns an empty object in that case; callers must check
        /// for null.
        /// </summary>
        internal static ParseResult Parse(
            string file,
            out ObsoleteProperties obsoleteProperties)
        {
            obsoleteProperties = null;

            ParseResult result = new ParseResult();
            if (!System.IO.File.Exists(file))
                return result;

            string content = File.ReadAllText(file);
            if (string.IsNullOrEmpty(content))
                return result;

            // Old values are searched in the whole file text, not only inside channel tags.
            obsoleteProperties = ParseObsoleteProperties(content);

            Regex channelRegex = new Regex(CHANNEL_REGEX);
            MatchCollection channelRegexMatches = channelRegex.Matches(content);

            foreach (Match channel in channelRegexMatches)
            {
                string channelString = channel.ToString();

                // The secured type is checked first. Any tag with neither marker, including one of
                // an unknown type, is taken as plain TCP.
                if (channelString.Contains(".PlasticSecuredTcpChannel"))
                    result.SslPorts.Add(ParseSslChannel(channel.ToString()));
                else if (channelString.Contains(".UdtChannel"))
                    result.UdtPorts.Add(ParseChannel(channel.ToString()));
                else
                    result.TcpPorts.Add(ParseChannel(channel.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Writes TCP, then SSL, then UDT channels, skipping ports marked deleted. Each channel
        /// name is a kind prefix plus the port number: TCP port 8087 becomes "normal8087", with
        /// "ssl" and "udt" as the other prefixes.
        /// </summary>
        internal static string BuildFileContent(
            NetworkConfigurationModel networkConf)
        {
            StringBuilder output = new StringBuilder();
            output.Append(CHANNELS_OPENING);

            foreach (Port port in networkConf.TcpPorts.Where(port => !port.IsDeleted))
            {
                AppendChannel(
                    output,
                    TCP_CHANNEL_OPENING,
                    GetPortProperties(port),
                    string.Concat(
                        "normal",
                        port.PortNumber));
            }

            foreach (SslPort sslPort in networkConf.SslPorts.Where(port => !port.IsDeleted))
            {
                AppendChannel(
                    output,
                    SSL_CHANNEL_OPENING,
                    GetSslPortProperties(sslPort),
                    string.Concat(
                        "ssl",
                        sslPort.PortNumber));
            }

            foreach (Port port in networkConf.UdtPorts.Where(port => !port.IsDeleted))
            {
                AppendChannel(
                    output,
                    UDT_CHANNEL_OPENING,
                    GetPortProperties(port),
                    string.Concat(
                        "udt",
                        port.PortNumber));
            }

            output.Append(CHANNELS_CLOSING);

            return output.ToString();
        }

        /// <summary>
        /// Loads the server configuration, fills each setting that is still unset from the old
        /// value, and saves the whole file back even when nothing changed. Numbers count as unset
        /// when zero or negative. The abort flag counts as unset only when it is exactly an empty
        /// string, and it is written as lowercase "true" or "false".
        /// </summary>
        internal static void MigrateOldRemotingParameters(
            ObsoleteProperties remotingOldProps,
            string serverConfFilePath)
        {
            ServerConfigData data = ServerConfigDataFile.Load(serverConfFilePath);

            if (remotingOldProps.MaxWorkerThreads.HasValue &&
                data.MaxWorkerThreads <= 0)
            {
                data.MaxWorkerThreads = remotingOldProps.MaxWorkerThreads.Value;
            }

            if (remotingOldProps.MinWorkerThreads.HasValue &&
                data.MinWorkerThreads <= 0)
            {
                data.MinWorkerThreads = remotingOldProps.MinWorkerThreads.Value;
            }

            if (remotingOldProps.BlobBufferPoolCount.HasValue &&
                data.BlobBufferPoolCount <= 0)
            {
                data.BlobBufferPoolCount = remotingOldProps.BlobBufferPoolCount.Value;
            }

            if (remotingOldProps.TreeBufferSizeInMB.HasValue &&
                data.TreeBufferSizeInMB <= 0)
            {
                data.TreeBufferSizeInMB = remotingOldProps.TreeBufferSizeInMB.Value;
            }

            if (remotingOldProps.AbortRequestIfSocketCloses.HasValue &&
                data.AbortRequestIfSocketCloses == string.Empty)
            {
                data.AbortRequestIfSocketCloses =
                    remotingOldProps.AbortRequestIfSocketCloses.Value == true ?
                        "true" : "false";
            }

            ServerConfigDataFile.Save(serverConfFilePath, data);
        }

        /// <summary>
        /// Reads only the old values. A missing file gives an empty ObsoleteProperties, so the
        /// result is never null.
        /// </summary>
        internal static ObsoleteProperties GetObsoleteProperties(string file)
        {
            if (!System.IO.File.Exists(file))
                return new ObsoleteProperties();

            string content = File.ReadAllText(file);

            return ParseObsoleteProperties(content);
        }

        /// <summary>
        /// Maps old names to new fields: BufferPoolMax to BlobBufferPoolCount, TreeBufferSize to
        /// TreeBufferSizeInMB, MinThreads and MaxThreads to the worker thread counts, and
        /// AbortThreadIfSocketCloses to AbortRequestIfSocketCloses. Each uses the first occurrence
        /// in the text.
        /// </summary>
        private static ObsoleteProperties ParseObsoleteProperties(string content)
        {
            ObsoleteProperties result = new ObsoleteProperties();

            result.BlobBufferPoolCount = ReadIntProperty("BufferPoolMax", content);
            result.TreeBufferSizeInMB = ReadIntProperty("TreeBufferSize", content);
            result.MinWorkerThreads = ReadIntProperty("MinThreads", content);
            result.MaxWorkerThreads = ReadIntProperty("MaxThreads", content);
            string abortThread = ReadProperty("AbortThreadIfSocketCloses", content);

            if (string.IsNullOrEmpty(abortThread))
                return result;

            bool parsedAbortThread;
            // A value that bool.TryParse rejects, such as "yes", leaves the flag null rather than
            // false.
            if (bool.TryParse(abortThread, out parsedAbortThread))
                result.AbortRequestIfSocketCloses = parsedAbortThread;

            return result;
        }

        /// <summary>
        /// Null when the property is missing, empty or not an integer; for example,
        /// MaxThreads="ten" gives null.
        /// </summary>
        private static int? ReadIntProperty(
            string propertyName,
            string fileContent)
        {
            string value = ReadProperty(propertyName, fileContent);

            if (string.IsNullOrEmpty(value))
                return null;

            int parsedValue;
            if (!int.TryParse(value, out parsedValue))
                return null;

            return parsedValue;
        }

        /// <summary>
        /// Writes one complete channel element: the formatted opening tag, the shared providers and
        /// the closing tag.
        /// </summary>
        private static void AppendChannel(
            StringBuilder builder,
            string channelDeclaration,
            string properties,
            string name)
        {
            builder.AppendFormat(channelDeclaration, properties, name);
            builder.Append(PROVIDERS);
            builder.Append(CHANNEL_CLOSING);
        }

        private static string GetPortProperties(Port port)
        {
            return GetPortProperties(port.PortNumber, port.BindTo);
        }

        /// <summary>
        /// Adds the certificate file and the password encrypted by CryptoServices. ParseSslChannel
        /// decrypts it on reading, so the model holds the plain password while the file holds it
        /// encrypted.
        /// </summary>
        private static string GetSslPortProperties(SslPort sslPort)
        {
            string output = GetPortProperties(sslPort.PortNumber, sslPort.BindTo);

            output += string.Format(
                " sslPfxFile=\"{0}\" sslPfxFilePassword=\"{1}\"",
                sslPort.PfxCertificate,
                CryptoServices.GetEncryptedPassword(sslPort.PfxPassword));

            return output;
        }

        /// <summary>
        /// Port 8087 with bindTo "any" or empty gives port="8087". Any other bindTo adds a bindTo
        /// attribute after it.
        /// </summary>
        private static string GetPortProperties(int portNumber, string bindTo)
        {
            string result = string.Format("port=\"{0}\"", portNumber);

            if (!string.IsNullOrEmpty(bindTo) && bindTo != BIND_TO_ANY)
                result += string.Format(" bindTo=\"{0}\"", bindTo);

            return result;
        }

        /// <summary>
        /// A missing or non-numeric port becomes 0, and a missing bindTo becomes BIND_TO_ANY.
        /// </summary>
        private static Port ParseChannel(string channel)
        {
            Port result = new Port();

            int parsedPort = 0;
            if (!int.TryParse(ReadProperty("port", channel), out parsedPort))
                parsedPort = 0;
            result.PortNumber = parsedPort;

            string bindTo = ReadProperty("bindTo", channel);
            result.BindTo = string.IsNullOrEmpty(bindTo) ? BIND_TO_ANY : bindTo;
            return result;
        }

        /// <summary>
        /// Reuses ParseChannel for the port and bind address, then adds the certificate file and
        /// the decrypted password.
        /// </summary>
        private static SslPort ParseSslChannel(string channel)
        {
            Port port = ParseChannel(channel);

            SslPort result = new SslPort();
            result.PortNumber = port.PortNumber;
            result.BindTo = port.BindTo;
            result.PfxCertificate = ReadProperty("sslPfxFile", channel);
            result.PfxPassword =
                CryptoServices.GetDecryptedPassword(
                    ReadProperty("sslPfxFilePassword", channel));

            return result;
        }

        /// <summary>
        /// Returns the value of the first name="value" pair in the text, allowing spaces around the
        /// equals sign, or an empty string when none matches. An empty value such as port="" does
        /// not match, because at least one character is required.
        /// </summary>
        private static string ReadProperty(
            string propertyName,
            string contentn)
        {
            Match match = Regex.Match(contentn, propertyName + "\\s*=\\s*\"([^\"]+)\"");
            if (!match.Success)
                return string.Empty;

            return match.Groups[1].Value;
        }
    }
}
