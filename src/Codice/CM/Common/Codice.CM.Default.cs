/*
 * Defines two server alias string constants, one for a local-only server and one for the cloud
 * server.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree.Filter;

using Codice.CM.Common.Download;
using Codice.CM.Common.Triggers;

namespace Codice.CM.Common
{
    public class LocalOnlyServer
    {
        public const string Alias = "local";
    }

    public class CloudServer
    {
        public const string Alias = "cloud";
    }
}
