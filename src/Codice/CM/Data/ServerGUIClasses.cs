/*
 * Adds per-object security check data (ACL id, owner id, SEID), kept in a map by object id, to
 * branch explorer data. Also defines a value key that pairs a data object id with a segment
 * number.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public class ServerBranchExplorerData : BranchExplorerData
    {
        public class SecurityCheckData
        {
            /// <summary>
            /// Uses Dictionary.Add, so adding the same objId twice throws ArgumentException.
            /// </summary>
            public void AddObjectSecurityCheckData(
                long objId, ObjectSecurityCheckData objSecurityCheckData)
            {
                mCache.Add(objId, objSecurityCheckData);
            }

            /// <summary>
            /// Returns null for an unknown id.
            /// </summary>
            public ObjectSecurityCheckData GetObjectSecurityCheckData(long objId)
            {
                ObjectSecurityCheckData result;
                if (mCache.TryGetValue(objId, out result))
                    return result;
                return null;
            }

            /// <summary>
            /// Returns a new list, so later additions do not change a list already returned.
            /// </summary>
            public List<ObjectSecurityCheckData> GetObjectSecurityCheckDatas()
            {
                return new List<ObjectSecurityCheckData>(mCache.Values);
            }

            Dictionary<long, ObjectSecurityCheckData> mCache =
                new Dictionary<long, ObjectSecurityCheckData>();
        }

        public class ObjectSecurityCheckData
        {
            public long AclId;
            public long OwnerId;
            public SEID Seid;
        }

        public SecurityCheckData SecurityCheckDatas;
    }

    /// <summary>
    /// Key for one segment of one data object. Two keys are equal only when both fields match.
    /// </summary>
    public struct DataObjIdPlusSegment : IEquatable<DataObjIdPlusSegment>
    {
        public readonly long ObjId;
        public readonly ulong Segment;

        public DataObjIdPlusSegment(long objId, ulong segment)
        {
            ObjId = objId;
            Segment = segment;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // A boxed value of another type is unequal.
            if (!(obj is DataObjIdPlusSegment))
                return false;

            return Equals((DataObjIdPlusSegment)obj);
        }

        public bool Equals(DataObjIdPlusSegment other)
        {
            if (ObjId != other.ObjId)
                return false;

            return Segment == other.Segment;
        }

        /// <summary>
        /// Hashes only ObjId, so all segments of one object share a hash code. This stays
        /// consistent with Equals because equal keys always share ObjId.
        /// </summary>
        public override int GetHashCode()
        {
            return ObjId.GetHashCode();
        }
    }
}
