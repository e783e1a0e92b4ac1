/*
 * Writes a .NET remoting configuration as XML text, line by line. Callers write AddHeader, then
 * any number of channel entries, then AddFooter, since each method emits only its own opening or
 * closing tags. Every channel goes through AddChannel, which writes the channel tag with its
 * attributes, the server providers with the binary formatter and its settings, and then the client
 * providers. PortReplacer edits the port attribute of an existing channel inside such text.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public static class RemotingConfigBuilder
    {
        public static void AddHeader(TextWriter writer)
        {
            writer.WriteLine("<configuration>");
            writer.WriteLine("  <system.runtime.remoting>");
            writer.WriteLine("    <application>");
            writer.WriteLine("      <channels>");
        }

        public static void AddFooter(TextWriter writer)
        {
            writer.WriteLine("      </channels>");
            writer.WriteLine("    </application>");
            writer.WriteLine("  </system.runtime.remoting>");
            writer.WriteLine("</configuration>");
        }

        /// <summary>
        /// Shortcut that names the channel "secured" and passes no formatter settings, so no
        /// formatter attributes such as BufferPoolMax are written.
        /// </summary>
        public static void AddSslChannel(TextWriter writer,
                                         long portNumber,
                                         Dictionary<string, string> securitySettings)
        {
            AddSslChannel(writer, portNumber, "secured",
                          securitySettings, null);
        }

        /// <summary>
        /// Each security setting becomes an extra attribute after port and name. For port 8088 and
        /// a setting k=v the tag reads port="8088" name="secured" k="v".
        /// </summary>
        public static void AddSslChannel(TextWriter writer,
                                         long portNumber,
                                         string channelName,
                                         Dictionary<string, string> securitySettings,
                                         Dictionary<string, string> formatterSinkSettings)
        {
            string channelProperties = string.Format(
                "type=\"Codice.Channels.PlasticSecuredTcpChannel, plastictcpchannel\" port=\"{0}\" name=\"{1}\"",
                portNumber, channelName);

            foreach (KeyValuePair<string, string> valuePair in securitySettings)
            {
                channelProperties += string.Format(" {0}=\"{1}\"",
                                                   valuePair.Key,
                                                   valuePair.Value);
            }

            AddChannel(writer,
                       channelProperties,
                       formatterSinkSettings);
        }

        internal static void AddStandardChannel(
            TextWriter writer, long portNumber)
        {
            string channelProperties = string.Format(
                "type=\"Codice.Channels.PlasticTcpChannel,plastictcpchannel\" port=\"{0}\"",
                portNumber);

            AddChannel(writer, channelProperties, null);
        }

        /// <summary>
        /// Adds socketPassing and the front-end socket port as attributes of the channel tag.
        /// </summary>
        internal static void AddFrontEndChannel(
            TextWriter writer, long portNumber, long frontendPortNumber)
        {
            string channelProperties = string.Format(
                "type=\"Codice.Channels.PlasticTcpChannel,plastictcpchannel\" port=\"{0}\" socketPassing=\"true\" frontendSocketPort=\"{1}\"",
                portNumber, frontendPortNumber);

            AddChannel(writer, channelProperties, null);
        }

        /// <summary>
        /// The order of the four writes gives the nesting: start tag, server providers, client
        /// providers, end tag.
        /// </summary>
        private static void AddChannel(TextWriter writer,
                                       string channelProperties,
                                       Dictionary<string, string> formatterSinkSettings)
        {
            AddChannelStartTag(writer, channelProperties);

            AddServerProvider(writer, formatterSinkSettings);

            AddClientProvider(writer);

            AddChannelEndTag(writer);
        }

        private static void AddChannelStartTag(TextWriter writer, string channelProperties)
        {
            writer.WriteLine("        <channel {0}>", channelProperties);
        }

        private static void AddChannelEndTag(TextWriter writer)
        {
            writer.WriteLine("        </channel>");
        }

        private static void AddClientProvider(TextWriter writer)
        {
            writer.WriteLine("          <clientProviders>");
            writer.WriteLine("            " +
                             "<provider type=\"Codice.Channels.ClientSinkProvider, plastictcpchannel\" />");
            writer.WriteLine("            <formatter ref=\"binary\" />");
            writer.WriteLine("          </clientProviders>");
        }

        /// <summary>
        /// The formatter element is left open while the settings are written, each on its own line
        /// with a leading space, and the "/&gt;" line then closes it. The line breaks between
        /// attributes are whitespace inside the tag, so the element stays well formed.
        /// </summary>
        private static void AddServerProvider(TextWriter writer,
                                              Dictionary<string, string> formatterSinkSettings)
        {
            writer.WriteLine("          <serverProviders>");

            writer.WriteLine("            " +
                             "<formatter type=\"Codice.Channels.PlasticBinaryServerFormatterSinkProvider, plastictcpchannel\" typeFilterLevel=\"Full\" " +
                             "Compression=\"sinklevel\" " +
                             "SerializationObjectsAtSink=\"true\"");

            // When settings are given without BufferPoolMax, the default of 10 is added to the
            // caller's own dictionary, so the key is still there after the call.
            if (formatterSinkSettings != null &&
                !formatterSinkSettings.ContainsKey(BUFFER_POOL_MAX_CONF_KEY))
            {
                formatterSinkSettings.Add(BUFFER_POOL_MAX_CONF_KEY, DEFAULT_BUFFER_POOL_MAX_VALUE);
            }

            if (formatterSinkSettings != null)
            {
                foreach (KeyValuePair<string, string> formatterSinkSetting in formatterSinkSettings)
                {
                    // Appending space + "
                    writer.WriteLine(" {0}=\"{1}\"",
                        formatterSinkSetting.Key, formatterSinkSetting.Value);
                }
            }

            writer.WriteLine("/>");

            writer.WriteLine("            " +
                             "<provider type=\"Codice.CM.Server.ExceptionTracerSinkProvider, servercommon\" />");

            writer.WriteLine("          </serverProviders>");
        }

        /// <summary>
        /// Replaces the value of one attribute in the text that follows the first occurrence of a
        /// key. Example: in name="tcp" port="8087", with key name="tcp", portProperty port and port
        /// 9095, the span from the key to the closing quote of the port value is rebuilt as
        /// name="tcp" port="9095".
        /// </summary>
        public static class PortReplacer
        {
            public static string ReplaceChannelPort(string content, long port, string portProperty, string key)
            {
                int startingAt = content.IndexOf(key);
                if (startingAt == -1)
                    return content;

                return  ReplacePortString(content, port, portProperty, startingAt);
            }

            /// <summary>
            /// Finds portProperty at or after the key, then takes the next two quotes as the bounds
            /// of its value. If any of the three is missing, the content is returned unchanged.
            /// </summary>
            private static string ReplacePortString(string content, long port, string portProperty, int startingAt)
            {
                int ip = content.IndexOf(portProperty, startingAt);
                if (ip == -1)
                    return content;

                int ipEq = content.IndexOf("\"", ip);
                if (ipEq == -1)
                    return content;

                int ipClose = content.IndexOf("\"", ipEq + 1);

                if (ipClose == -1)
                    return content;
                string channel = content.Substring(startingAt,
                    ipClose - startingAt + 1);

                // Offsets are relative to the channel substring, so ip - startingAt locates the
                // property inside it. The piece runs from the property name through the closing
                // quote.
                string currentPortString = channel.Substring(ip - startingAt, ipClose - ip + 1);

                string newChannel = channel.Replace(currentPortString,
                                                    string.Format("{0}=\"{1}\"",
                                                                  portProperty,
                                                                  port));

                // String.Replace changes every occurrence of that span in the content, not only
                // the one that was found.
                return content.Replace(channel, newChannel);
            }
        }

        /// <summary>
        /// Attribute name and default value used when the formatter settings have no buffer pool
        /// limit.
        /// </summary>
        const string BUFFER_POOL_MAX_CONF_KEY = "BufferPoolMax";
        const string DEFAULT_BUFFER_POOL_MAX_VALUE = "10";
    }
}
