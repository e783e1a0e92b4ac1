/*
 * Reads all branches of a repository and replaces each branch's changeset id with the changeset
 * object id, using the translator that the changeset step filled. It then records the branches as
 * replicated objects and serializes them. The translator must hold the changesets before this
 * runs.
 */
using System.Collections
    ;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;

using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class BranchesCloner
    {
        internal BranchesCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ChangesetTranslator csetTranslator,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCsetTranslator = csetTranslator;
            mCancelableProcess = cancelableProcess;
        }

        /// <summary>
        /// Changes the BranchInfo objects in place before writing them.
        /// </summary>
        internal void FetchBranches(RepId repId, PackageWriter writer, ReplicatedDataInfo info)
        {
            List<BranchInfo> branches =
                mClonerQuery.GetAllBranches(repId, mCancelableProcess);

            foreach (BranchInfo branchInfo in branches)
            {
                // A changeset id that was not registered becomes -1 and is logged by the
                // translator.
                branchInfo.Changeset = mCsetTranslator.TranslateChangesetIdToObjectId(
                    branchInfo.Changeset);

                // Each branch is added to the shared set so its ACL and owner are included in
                // later steps.
                mReplicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfo(branchInfo));
            }

            writer.SerializeBranches(branches);

            info.CreatedBranches = new ArrayList();
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
        ChangesetTranslator mCsetTranslator;
    }
}
