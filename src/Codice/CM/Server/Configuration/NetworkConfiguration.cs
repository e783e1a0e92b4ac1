/*
 * Loads and saves the server's network endpoints as camel-cased JSON, and works out what must
 * change when the endpoint list is replaced. Load returns an empty list instead of throwing when
 * the file is missing or unreadable, and Save reports failure as false. Diff matches endpoints by
 * port. Ports only in the old list are stopped and ports only in the new list are started. For
 * ports in both lists, a change to transport, security, binding, remote rejection or address reuse
 * forces a stop and start. Timeout or buffer changes and certificate changes are listed separately
 * so they can be applied in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

using Codice.LogWrapper;
using PlasticPipe.Server;
using System.ComponentModel;

namespace Codice.CM.Server.Configuration
{
    public static class NetworkConfiguration
    {
        /// <summary>
        /// This is one listening endpoint as stored in the JSON file; Port is its identity for
        /// Diff.
        /// </summary>
        public class EndPoint
        {
            /// <summary>
            /// With the serializer's IgnoreAndPopulate setting, a missing JSON field takes this
            /// default on load, and a field equal to it is left out on save. Enums are written as
            /// their EnumMember strings, such as "tcp" or "noneAndSsl".
            /// </summary>
            [DefaultValue(TransportType.Tcp)]
            [JsonConverter(typeof(StringEnumConverter))]
            public TransportType Type;

            [DefaultValue(SecurityType.None)]
            [JsonConverter(typeof(StringEnumConverter))]
            public SecurityType Security;

            /// <summary>
            /// No default is declared, so a missing port loads as 0.
            /// </summary>
            public int Port;
            public string BindTo;
            public bool RejectRemoteRequests;
            public bool ReuseAddress;

            /// <summary>
            /// The initializer and the DefaultValue agree on -1, so an omitted field loads as -1,
            /// which means leave the socket default alone.
            /// </summary>
            [DefaultValue(-1)]
            public int ReceiveTimeoutMsec = -1;
            [DefaultValue(-1)]
            public int SendTimeoutMsec = -1;
            [DefaultValue(-1)]
            public int ReceiveBufferSizeBytes = -1;
            [DefaultValue(-1)]
            public int SendBufferSizeBytes = -1;

            public string SslPfxFile;
            public string SslPfxFilePassword;

            /// <summary>
            /// Only values of 0 or more are copied. For example, ReceiveTimeoutMsec 30000 sets
            /// ReceiveTimeout, while -1 leaves that SocketSettings member untouched.
            /// </summary>
            internal SocketSettings GetSocketSettings()
            {
                SocketSettings result = new SocketSettings();

                if (ReceiveTimeoutMsec > -1)
                    result.ReceiveTimeout = ReceiveTimeoutMsec;

                if (SendTimeoutMsec > -1)
                    result.SendTimeout = SendTimeoutMsec;

                if (ReceiveBufferSizeBytes > -1)
                    result.ReceiveBufferSize = ReceiveBufferSizeBytes;

                if (SendBufferSizeBytes > -1)
                    result.SendBufferSize = SendBufferSizeBytes;

                return result;
            }

            public enum SecurityType
            {
                [System.Runtime.Serialization.EnumMemberAttribute(Value ="none")]
                None,
                [System.Runtime.Serialization.EnumMemberAttribute(Value = "ssl")]
                Ssl,
                [System.Runtime.Serialization.EnumMemberAttribute(Value = "noneAndSsl")]
                NoneAndSsl
            };

            public enum TransportType
            {
                [System.Runtime.Serialization.EnumMemberAttribute(Value = "tcp")]
                Tcp,
                [System.Runtime.Serialization.EnumMemberAttribute(Value = "udt")]
                Udt
            };
        }

        public class Diff
        {
            /// <summary>
            /// Both lists must be non-null; their EndPoint objects end up in the result lists as
            /// they are.
            /// </summary>
            public static Diff Create(List<EndPoint> before,
                List<EndPoint> after)
            {
                return new Diff(before, after);
            }

            public bool NothingChanged()
            {
                // True only when no endpoint needs stopping, starting, socket changes or
                // certificate changes.
                return mDelete.Count == 0 &&
                    mAdd.Count == 0 &&
                    mSetSocketSetttings.Count == 0 &&
                    mSetSslSetttings.Count == 0;
            }

            /// <summary>
            /// The getters return the Diff's own lists rather than copies. The endpoints to stop
            /// come from the old list; the other three lists hold endpoints from the new list.
            /// </summary>
            public List<EndPoint> ToStop()
            {
                return mDelete;
            }

            public List<EndPoint> ToStart()
            {
                return mAdd;
            }

            public List<EndPoint> ToSetSocketSettings()
            {
                return mSetSocketSetttings;
            }

            public List<EndPoint> ToSetSslCertificate()
            {
                return mSetSslSetttings;
            }

            Diff(List<EndPoint> before, List<EndPoint> after)
            {
                mSetSocketSetttings = new List<EndPoint>();
                mSetSslSetttings = new List<EndPoint>();
                mDelete = new List<EndPoint>();
                mAdd = new List<EndPoint>();

                // Except compares by port only and yields distinct ports, so two endpoints sharing
                // a port in one list count once.
                mDelete = before.Except(after, new EndPointPortComparer()).ToList();
                mAdd = after.Except(before, new EndPointPortComparer()).ToList();

                // Except here uses reference equality, so it drops exactly the endpoints just put
                // in mDelete. What remains are old endpoints whose port is also in the new list.
                List<EndPoint> commonPorts = before.Except(mDelete).ToList();
                foreach (EndPoint beforeEndPoint in commonPorts)
                {
                    // Find returns the first endpoint in the new list with the same port.
                    EndPoint afterEndPoint = after.Find(
                        delegate (EndPoint e) { return e.Port == beforeEndPoint.Port; });

                    ChangeType change = CompareEndPoints(beforeEndPoint, afterEndPoint);

                    // NeedsRestart is only ever returned on its own, so the equality test is
                    // exact. The endpoint is replaced rather than updated, and it skips the
                    // in-place lists.
                    if (change == ChangeType.NeedsRestart)
                    {
                        mDelete.Add(beforeEndPoint);
                        mAdd.Add(afterEndPoint);
                        continue;
                    }

                    // Both flags can be set at once. For example, a changed ReceiveTimeoutMsec
                    // plus a changed SslPfxFile gives 4 | 8 = 12, and the new endpoint lands in
                    // both lists.
                    if ((change & ChangeType.SocketSettings) == ChangeType.SocketSettings)
                        mSetSocketSetttings.Add(afterEndPoint);

                    if ((change & ChangeType.SslSettings) == ChangeType.SslSettings)
                        mSetSslSetttings.Add(afterEndPoint);
                }
            }

            static ChangeType CompareEndPoints(EndPoint before, EndPoint after)
            {
                // Any of these differences ends the comparison at once, so socket and SSL changes
                // are not checked for such endpoints.
                if (before.Type != after.Type ||
                    before.Security != after.Security ||
                    before.BindTo != after.BindTo ||
                    before.RejectRemoteRequests != after.RejectRemoteRequests ||
                    before.ReuseAddress != after.ReuseAddress)
                    return ChangeType.NeedsRestart;

                ChangeType result = ChangeType.Nothing;

                if (before.ReceiveTimeoutMsec != after.ReceiveTimeoutMsec ||
                    before.SendTimeoutMsec != after.SendTimeoutMsec ||
                    before.ReceiveBufferSizeBytes != after.ReceiveBufferSizeBytes ||
                    before.SendBufferSizeBytes != after.SendBufferSizeBytes)
                    result |= ChangeType.SocketSettings;

                if (before.SslPfxFile != after.SslPfxFile ||
                    before.SslPfxFilePassword != after.SslPfxFilePassword)
                    result |= ChangeType.SslSettings;

                return result;
            }

            [Flags]
            enum ChangeType
            {
                /// <summary>
                /// The values are distinct bits so that SocketSettings and SslSettings can be
                /// combined.
                /// </summary>
                Nothing = 0,
                NeedsRestart = 1,
                SocketSettings = 4,
                SslSettings = 8
            }

            class EndPointPortComparer : IEqualityComparer<EndPoint>
            {
                /// <summary>
                /// Equality and hash both use only the port, which keeps them consistent for
                /// Except.
                /// </summary>
                bool IEqualityComparer<EndPoint>.Equals(EndPoint x, EndPoint y)
                {
                    return x.Port == y.Port;
                }

                int IEqualityComparer<EndPoint>.GetHashCode(EndPoint obj)
                {
                    return obj.Port;
                }
            }

            List<EndPoint> mSetSocketSetttings;
            List<EndPoint> mSetSslSetttings;
            List<EndPoint> mDelete;
            List<EndPoint> mAdd;
        }

        public static List<NetworkConfiguration.EndPoint> Load(
            string configurationFile)
        {
            // A missing file is logged only at debug level and treated as having no endpoints.
            if (!File.Exists(configurationFile))
            {
                mLog.DebugFormat(
                    "Can't find network configuration file: '{0}'",
                    configurationFile);

                return new List<EndPoint>();
            }

            try
            {
                string fileContents = File.ReadAllText(configurationFile);
                // A file whose JSON is the literal null deserializes to null, and that null is
                // returned as is.
                List<EndPoint> result = JsonConvert.
                    DeserializeObject<List<EndPoint>>(fileContents, mSerializerSettings);
                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error loading configuration file '{0}': {1}",
                    configurationFile,
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                // A read or parse error also yields an empty list, so callers cannot tell it apart
                // from an empty configuration except through the log.
                return new List<EndPoint>(0);
            }
        }

        public static bool Save(
            List<NetworkConfiguration.EndPoint> endPoints,
            string configurationFile)
        {
            try
            {
                // This uses the same settings as Load, so a saved file round-trips with the same
                // names and defaults.
                string contents = JsonConvert.SerializeObject(
                    endPoints, Formatting.Indented, mSerializerSettings);

                File.WriteAllText(configurationFile, contents);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                   "There was an error saving configuration file '{0}': {1}",
                   configurationFile,
                   ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Camel casing maps field names such as SslPfxFile to sslPfxFile. Null fields are left
        /// out, and fields equal to their DefaultValue are omitted on write and filled on read.
        /// </summary>
        static JsonSerializerSettings mSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
            NullValueHandling = NullValueHandling.Ignore
        };

        static readonly ILog mLog = LogManager.GetLogger("NetworkConfiguration");
    }
}
