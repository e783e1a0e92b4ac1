/*
 * Defines cloneable descriptors, each identified by the fields it holds: none, a RepId, a RepId
 * with an object id, a RepId with a path and branch id, or an object id alone. Types that override
 * Equals and GetHashCode compare by those fields, and the others keep reference equality. Each
 * Clone builds a new instance with the same field values.
 */
using System;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    [Serializable]
    public abstract class SOT : ICloneable
    {
        public abstract object Clone();
    }

    [Serializable]
    public class SOTRepositoryServer : SOT
    {        
        /// <summary>
        /// Every SOTRepositoryServer equals every other, since it carries no fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is SOTRepositoryServer)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // All instances are equal, so all return the same hash code.
            return typeof(SOTRepositoryServer).GetHashCode();
        }

        public override object Clone()
        {
            return new SOTRepositoryServer();
        }
    }

    [Serializable]
    public class SOTRepository : SOT
    {
        public SOTRepository(RepId repId)
        {
            RepId = repId;
        }

        public override bool Equals(object obj)
        {
            // Equality depends only on RepId, and GetHashCode uses the same field, so equal
            // instances hash alike.
            return obj is SOTRepository && RepId.Equals(((SOTRepository)obj).RepId);
        }

        public override int GetHashCode()
        {
            return RepId.GetHashCode();
        }

        public override object Clone()
        {
            return new SOTRepository(RepId);
        }

        public RepId RepId;
    }

    [Serializable]
    public class SOTRepObject : SOT
    {
        public SOTRepObject(RepId repId, long objId)
        {
            ObjId = objId;
            RepId = repId;
        }

        /// <summary>
        /// Builds exactly what the constructor builds; no field records which of the two created
        /// it.
        /// </summary>
        public static SOTRepObject CreateAclCreatorSOT(RepId repId, long objId)
        {
            return new SOTRepObject(repId, objId);
        }

        public override bool Equals(object obj)
        {
            if (obj is SOTRepObject)
            {
                SOTRepObject other = (SOTRepObject)obj;
                return this.ObjId == other.ObjId && this.RepId.Equals(other.RepId);
            }
            return false;
        }

        /// <summary>
        /// Hashing ObjId alone agrees with Equals, which requires equal ObjId. Objects that share
        /// an ObjId in different repositories land in the same hash bucket but still compare
        /// unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return ObjId.GetHashCode();
        }

        public override object Clone()
        {
            return new SOTRepObject(RepId, ObjId);
        }

        public long ObjId;
        public RepId RepId;
    }

    /// <summary>
    /// Without an Equals override, two SOTPath instances with the same repository, path and branch
    /// compare unequal.
    /// </summary>
    public class SOTPath : SOT
    {
        public SOTPath(RepId repId, string path, long brId)
        {
            mRepId = repId;
            mPath = path;
            mBrId = brId;
        }

        public RepId RepId { get { return mRepId; } }
        public string Path { get { return mPath; } }
        public long BrId { get { return mBrId; } }

        public override object Clone()
        {
            return new SOTPath(mRepId, mPath, mBrId);
        }

        RepId mRepId;
        string mPath;
        long mBrId;
    }

    [Serializable]
    public abstract class SOTTrigger: SOT
    {
        public SOTTrigger(long id)
        {
            this.ObjId = id;
        }

        public long ObjId;
    }

    [Serializable]
    public class SOTRepositoriesTrigger: SOTTrigger
    {
        public SOTRepositoriesTrigger(long id) : base(id)
        {
        }

        public override bool Equals(object obj)
        {
            // Instances are equal only when both are SOTRepositoriesTrigger with the same ObjId.
            // Another SOTTrigger subclass with that id never matches.
            return obj is SOTRepositoriesTrigger && this.ObjId.Equals(((SOTRepositoriesTrigger)obj).ObjId);
        }

        public override int GetHashCode()
        {
            return ObjId.GetHashCode();
        }

        public override object Clone()
        {
            return new SOTRepositoriesTrigger(this.ObjId);
        }
    }

    /// <summary>
    /// Carries no data and does not derive from SOT.
    /// </summary>
    [Serializable]
    public class SOTCreationData
    {
    }

    //----- Replication SOTs -----

    [Serializable]
    public class SOTReplicatedRepository : SOT
    {
        /// <summary>
        /// With no fields and no Equals override, Clone returns a fresh instance that is unequal to
        /// the original.
        /// </summary>
        public override object Clone()
        {
            return new SOTReplicatedRepository();
        }
    }

    [Serializable]
    public class SOTReplicatedRepObject : SOT
    {
        /// <summary>
        /// Keeps the object id but compares by reference, since Equals is not overridden.
        /// </summary>
        public SOTReplicatedRepObject(long objid)
        {
            ObjId = objid;
        }

        public override object Clone()
        {
            return new SOTReplicatedRepObject(ObjId);
        }

        public long ObjId;
    }
}
