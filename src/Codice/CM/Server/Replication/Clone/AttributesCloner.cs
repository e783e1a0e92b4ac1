/*
 * Reads all attribute definitions and attribute realizations of a repository, records each in the
 * shared ReplicatedObjects and writes them to the package. Definitions are serialized before
 * realizations, and their counts go into the ReplicatedDataInfo passed in.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;

using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class AttributesCloner
    {
        internal AttributesCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        /// <summary>
        /// Only the two counts of info are set here. Each list is serialized right after it is read
        /// and recorded.
        /// </summary>
        internal void FetchAttributes(RepId repId, PackageWriter writer, ReplicatedDataInfo info)
        {
            List<AttributeInfo> attributes = GetAttributes(repId);
            writer.SerializeAttributes(attributes);

            List<ReplicatedAttributeRealization> reals = GetAttributeRealizations(repId);
            writer.SerializeAttributeReals(reals);

            info.CreatedAttributeReals = reals.Count;
            info.CreatedAttributes = attributes.Count;
        }

        List<AttributeInfo> GetAttributes(RepId repId)
        {
            // The cancelable process lets the query stop a long read when the clone is cancelled.
            List<AttributeInfo> attributes = mClonerQuery.GetAllAttributes(
                repId, mCancelableProcess);
            // Recording here adds the attributes to the set of objects whose ACLs, SEIDs and guids
            // later steps of the clone gather.
            ReplicatedObjectBuilder.StoreReplicatedObjects(attributes, mReplicatedObjects);
            return attributes;
        }

        List<ReplicatedAttributeRealization> GetAttributeRealizations(RepId repId)
        {
            List<ReplicatedAttributeRealization> reals =
                mClonerQuery.GetAllAttributeRealizations(repId, mCancelableProcess);

            ReplicatedObjectBuilder.StoreReplicatedObjects(reals, mReplicatedObjects);

            return reals;
        }

        /// <summary>
        /// The query, the shared object set and the cancelable process all come from the
        /// constructor, and the class keeps no other state.
        /// </summary>
        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
