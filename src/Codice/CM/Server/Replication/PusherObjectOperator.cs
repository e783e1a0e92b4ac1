/*
 * Creates a pusher object with ObjectId -2 and recognizes it. IsNull matches any object that
 * carries that id, so callers test for it instead of a null reference.
 */
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class PusherObjectOperator
    {
        internal static ReplicatedObjectInfoPusher GetNullReplicatedObjectInfoPusher()
        {
            return new ReplicatedObjectInfoPusher { ObjectId = -2L };
        }

        internal static bool IsNull(ref ReplicatedObjectInfoPusher obj)
        {
            return obj.ObjectId == -2L;
        }
    }
}
