/*
 * Converts the text of a remoting configuration into a list of network endpoint settings by
 * scanning the raw text for channel elements rather than parsing it as XML. FromString guards
 * against empty input and absorbs any failure. EndPointsFromChannels walks the text one channel at
 * a time through FindChannel, and EndPointFromChannel fills each endpoint field through small
 * per-attribute readers. All readers share GetAttributeValue, which takes the text between
 * `name="` and the next quote; the int and bool variants fall back to a default when the attribute
 * is absent or does not parse.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Configuration
{
    public class ConvertRemotingToNetwork
    {
        /// <summary>
        /// Returns one endpoint per channel element found, in text order. Null or empty content and
        /// any exception during parsing both give an empty list, so the endpoints parsed before a
        /// failure are never returned.
        /// </summary>
        public static List<NetworkConfiguration.EndPoint> FromString(
            string remotingConfFileContent)
        {
            if (string.IsNullOrEmpty(remotingConfFileContent))
                return new List<NetworkConfiguration.EndPoint>();

            try
            {
                return EndPointsFromChannels(remotingConfFileContent);
            }
            catch (Exception ex)
            {
                // The message is logged as an error and the stack trace only at debug level.
                mLog.ErrorFormat(
                    "There was an error converting remoting conf to network conf: {0}",
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                return new List<NetworkConfiguration.EndPoint>();
            }
        }

        static List<NetworkConfiguration.EndPoint> EndPointsFromChannels(
            string content)
        {
            List<NetworkConfiguration.EndPoint> endpoints =
                new List<NetworkConfiguration.EndPoint>();

            // searchStart moves forward to the closing '>' of each channel found, so each channel
            // is read once. The loop ends when FindChannel finds no further opening tag or no
            // closing '>'.
            int searchStart = 0;
            int endIndex = 0;
            string channel = string.Empty;
            while (FindChannel(
                content, searchStart, ref channel, ref endIndex))
            {
                endpoints.Add(EndPointFromChannel(channel));
                searchStart = endIndex;
            }

            return endpoints;
        }

        static bool FindChannel(
            string content,
            int searchStartIndex,
            ref string channel,
            ref int channelEndIndex)
        {
            // Matching is case-sensitive and needs the trailing space of CHANNEL_BEGIN, so
            // `<channels>` is not taken as a channel.
            int index = content.IndexOf(CHANNEL_BEGIN, searchStartIndex);
            if (index == -1)
                return false;

            // The channel text runs from `<channel ` up to but excluding the first '>' after it;
            // for `<channel ref="tcp" port="8087" />` that is `<channel ref="tcp" port="8087" /`.
            // channelEndIndex is handed back so the next search starts there.
            channelEndIndex = content.IndexOf(">", index);
            if (channelEndIndex == -1)
                return false;

            channel = content.Substring(index, channelEndIndex - index);
            return !string.IsNullOrEmpty(channel);
        }

        /// <summary>
        /// Each field is read independently from the same channel text, so attribute order inside
        /// the element does not matter. Missing attributes leave strings empty, numbers at 0 and
        /// the reject flag false.
        /// </summary>
        static NetworkConfiguration.EndPoint EndPointFromChannel(string channel)
        {
            NetworkConfiguration.EndPoint result =
                new NetworkConfiguration.EndPoint();

            result.Type = TypeFromChannel(channel);
            result.Security = SecurityFromChannel(channel);
            result.Port = PortFromChannel(channel);
            result.BindTo = BindToFromChannel(channel);
            result.RejectRemoteRequests = RejectRemoteRequestsFromChannel(channel);
            result.ReceiveTimeoutMsec = ReceiveTimeoutMsecFromChannel(channel);
            result.SendTimeoutMsec = SendTimeoutMsecFromChannel(channel);
            result.ReceiveBufferSizeBytes = ReceiveBufferSizeBytesFromChannel(channel);
            result.SendBufferSizeBytes = SendBufferSizeBytesFromChannel(channel);
            result.SslPfxFile = SslPftFileFromChannel(channel);
            result.SslPfxFilePassword = SslPftFilePasswordFromChannel(channel);

            return result;
        }

        /// <summary>
        /// The checks run in this order and the first substring found wins. A channel matching none
        /// of them, such as one with ref="http", is treated as Tcp.
        /// </summary>
        static NetworkConfiguration.EndPoint.TransportType TypeFromChannel(string channel)
        {
            if (channel.Contains(TCP_CHANNEL_ID))
                return NetworkConfiguration.EndPoint.TransportType.Tcp;

            // The secured identifier also maps to Tcp; it differs only in the security returned by
            // SecurityFromChannel.
            if (channel.Contains(TCP_SECURED_CHANNEL_ID))
                return NetworkConfiguration.EndPoint.TransportType.Tcp;

            if (channel.Contains(UDT_CHANNEL_ID))
                return NetworkConfiguration.EndPoint.TransportType.Udt;

            if (channel.Contains(TCP_CHANNEL_REF)) // <channel ref="tcp" .../>
                return NetworkConfiguration.EndPoint.TransportType.Tcp;

            if (channel.Contains(UDT_CHANNEL_REF)) // <channel ref="udt" .../>
                return NetworkConfiguration.EndPoint.TransportType.Udt;

            return NetworkConfiguration.EndPoint.TransportType.Tcp;
        }

        /// <summary>
        /// Only the secured channel identifier gives Ssl; channels picked out by ref="tcp" or
        /// ref="udt" get None here.
        /// </summary>
        static NetworkConfiguration.EndPoint.SecurityType SecurityFromChannel(string channel)
        {
            if (channel.Contains(TCP_SECURED_CHANNEL_ID))
                return NetworkConfiguration.EndPoint.SecurityType.Ssl;

            return NetworkConfiguration.EndPoint.SecurityType.None;
        }

        /// <summary>
        /// A missing or non-numeric port gives 0; for example, port="8087" gives 8087 and
        /// port="abc" gives 0.
        /// </summary>
        static int PortFromChannel(string channel)
        {
            return GetIntAttributeValue(
                channel, PORT_ATTRIBUTE, 0);
        }

        static string BindToFromChannel(string channel)
        {
            return GetAttributeValue(
                channel, BINDTO_ATTRIBUTE);
        }

        static string SslPftFileFromChannel(string channel)
        {
            return GetAttributeValue(
                channel, SSL_PFXFILE_ATTRIBUTE);
        }

        static string SslPftFilePasswordFromChannel(string channel)
        {
            return GetAttributeValue(
                channel, SSL_PFXFILE_PASSWORD_ATTRIBUTE);
        }

        static int ReceiveTimeoutMsecFromChannel(string channel)
        {
            return GetIntAttributeValue(
                channel, RECEIVE_TIMEOUT_ATTRIBTUE, 0);
        }

        static int SendTimeoutMsecFromChannel(string channel)
        {
            return GetIntAttributeValue(
                channel, SEND_TIMEOUT_ATTRIBTUE, 0);
        }

        static int ReceiveBufferSizeBytesFromChannel(string channel)
        {
            return GetIntAttributeValue(
                channel, RECEIVE_BUFFER_ATTRIBTUE, 0);
        }

        static int SendBufferSizeBytesFromChannel(string channel)
        {
            return GetIntAttributeValue(
                channel, SEND_BUFFER_ATTRIBUTE, 0);
        }

        static bool RejectRemoteRequestsFromChannel(string channel)
        {
            return GetBoolAttributeValue(
                channel, REJECT_REMOTE_ATTRIBUTE, false);
        }

        /// <summary>
        /// Finds the first occurrence of the text `attribute="` anywhere in the channel and returns
        /// everything up to the next double quote; for `port="8087"` the result is "8087". A
        /// missing attribute or an unterminated value returns an empty string rather than null.
        /// </summary>
        static string GetAttributeValue(string channel, string attribute)
        {
            string attributeWithEquals = attribute + "=\"";
            int attributeIndex = channel.IndexOf(attributeWithEquals);
            if (attributeIndex == -1)
                return string.Empty;

            // Moves past the opening quote so the substring below excludes it.
            attributeIndex = attributeIndex + attributeWithEquals.Length;

            int valueEndIndex = channel.IndexOf("\"", attributeIndex);
            if (valueEndIndex == -1)
                return string.Empty;

            return channel.Substring(
                attributeIndex,
                valueEndIndex - attributeIndex);
        }

        /// <summary>
        /// An empty value and unparsable text both fall back to defaultValue. int.TryParse also
        /// rejects numbers outside the int range, so a too-large value yields the default too.
        /// </summary>
        private static int GetIntAttributeValue(string channel, string attribute, int defaultValue)
        {
            string attributeValue = GetAttributeValue(channel, attribute);
            if (string.IsNullOrEmpty(attributeValue))
                return defaultValue;

            int value;
            bool succeded = int.TryParse(attributeValue, out value);
            if (!succeded)
                return defaultValue;

            return value;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any letter case, so a value such as
        /// "yes" or "1" yields defaultValue.
        /// </summary>
        private static bool GetBoolAttributeValue(string channel, string attribute, bool defaultValue)
        {
            string attributeValue = GetAttributeValue(channel, attribute);
            if (string.IsNullOrEmpty(attributeValue))
                return defaultValue;

            bool value;
            bool succeded = bool.TryParse(attributeValue, out value);
            if (!succeded)
                return defaultValue;

            return value;
        }

        /// <summary>
        /// Logger shared by the static methods above.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("NetworkConfiguration");

        /// <summary>
        /// Marker of a channel start tag; the trailing space is part of the match.
        /// </summary>
        const string CHANNEL_BEGIN = "<channel ";
        const string BINDTO_ATTRIBUTE = "bindTo";

        /// <summary>
        /// Substrings searched for by TypeFromChannel and SecurityFromChannel. The secured
        /// identifier does not contain the plain TCP one, so the two are told apart by content
        /// alone.
        /// </summary>
        const string TCP_CHANNEL_ID = "PlasticTcpChannel";
        const string TCP_SECURED_CHANNEL_ID = "PlasticSecuredTcpChannel";
        const string UDT_CHANNEL_ID = "UdtChannel";
        const string TCP_CHANNEL_REF = "ref=\"tcp\"";
        const string UDT_CHANNEL_REF = "ref=\"udt\"";

        /// <summary>
        /// Attribute names looked up by GetAttributeValue; they are matched case-sensitively.
        /// </summary>
        const string SSL_PFXFILE_ATTRIBUTE = "sslPfxFile";
        const string SSL_PFXFILE_PASSWORD_ATTRIBUTE = "sslPfxFilePassword";

        const string PORT_ATTRIBUTE = "port";
        const string RECEIVE_TIMEOUT_ATTRIBTUE = "socketReceiveTimeout";
        const string SEND_TIMEOUT_ATTRIBTUE = "socketSendTimeout";
        const string SEND_BUFFER_ATTRIBUTE = "sendBufferSize";

        const string RECEIVE_BUFFER_ATTRIBTUE = "receiveBufferSize";
        const string REJECT_REMOTE_ATTRIBUTE = "rejectRemoteRequests";
    }
}
