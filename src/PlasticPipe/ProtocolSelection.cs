/*
 * Parses a plain-text protocol map in which each line is either "defaultprotocol <name>" or
 * "<name> server1 server2 ...", skipping lines that start with "//" or "#". Server names are
 * stored lowercased and lookups lowercase the query, so matching ignores case. Unlisted servers
 * get the default, which stays Unknown if no default line appears.
 */
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace PlasticPipe
{
    public class ProtocolSelection
    {
        public enum ProtocolType
        {
            Remoting,
            Plastic,
            Unknown
        };

        Dictionary<string, ProtocolType> mServers = new Dictionary<string, ProtocolType>();
        ProtocolType mDefaultProtocol = ProtocolType.Unknown;

        public ProtocolSelection()
        {
        }

        /// <summary>
        /// The whole file is read before parsing, and I/O errors from the reader reach the caller.
        /// </summary>
        public static ProtocolSelection FromFile(string file)
        {
            ProtocolSelection result = new ProtocolSelection();
            using (StreamReader reader = new StreamReader(file))
                result.InitFromString(reader.ReadToEnd());
            return result;
        }

        public static ProtocolSelection FromString(string content)
        {
            ProtocolSelection result = new ProtocolSelection();
            result.InitFromString(content);
            return result;
        }

        public ProtocolType GetProtocol(string server)
        {
            ProtocolType result;
            // With content "plasticprotocol ServerA", GetProtocol("servera") and
            // GetProtocol("SERVERA") both return Plastic.
            if (mServers.TryGetValue(server.ToLower(), out result))
                return result;

            return mDefaultProtocol;
        }

        void InitFromString(string input)
        {
            using (StringReader reader = new StringReader(input))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("//") || line.StartsWith("#"))
                        continue;

                    // Tokens are split on single spaces only, so a tab does not separate a
                    // protocol name from a server.
                    string[] tokens = line.Split(' ');
                    // Lines with fewer than two tokens are logged and skipped, and parsing goes on
                    // with the next line.
                    if (tokens.Length < 2)
                    {
                        mLog.ErrorFormat("Line [{0}] is malformed", line);
                        continue;
                    }

                    // A later defaultprotocol line replaces an earlier one.
                    if (tokens[0].ToLower() == "defaultprotocol")
                    {
                        mDefaultProtocol = GetProtocolFromString(tokens[1]);
                        continue;
                    }

                    ProtocolType protocol = GetProtocolFromString(tokens[0]);
                    for (int i = 1; i < tokens.Length; i++)
                    {
                        mLog.DebugFormat("Setting server [{0}] to protocol [{1}]",
                            tokens[i].ToLower(), protocol);
                        // Assigning through the indexer lets a later line reassign a server listed
                        // earlier instead of throwing on a duplicate key.
                        mServers[tokens[i].ToLower()] = protocol;
                    }
                }
            }
        }

        /// <summary>
        /// Names are matched ignoring case; anything unrecognised maps to Unknown rather than
        /// failing.
        /// </summary>
        ProtocolType GetProtocolFromString(string proto)
        {
            switch (proto.ToLower())
            {
                case "remotingprotocol":
                    return ProtocolType.Remoting;
                case "plasticprotocol":
                    return ProtocolType.Plastic;
            }
            return ProtocolType.Unknown;
        }

        static readonly ILog mLog = LogManager.GetLogger("ProtocolSelection");
    }
}
