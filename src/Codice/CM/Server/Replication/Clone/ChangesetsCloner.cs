/*
 * Reads every changeset of a repository, registers each in the translator and the shared object
 * set, and offers two static helpers. One rewrites parent ids into object ids and the other keeps
 * only complete changesets. RetrieveChangesets must run before ResolveParentChangesets, because
 * the translation reads what it registered.
 */
using System.Collections.Generic;

using Codice.CM.Data.Replication;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ChangesetsCloner
    {
        internal ChangesetsCloner(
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
        /// Registering every changeset here is what lets later steps translate changeset ids.
        /// </summary>
        internal List<ChangesetInfo> RetrieveChangesets(RepId repId)
        {
            List<ChangesetInfo> changesets = mClonerQuery.GetAllChangesets(
                repId, mCancelableProcess);

            foreach (ChangesetInfo changesetInfo in changesets)
            {
                mCsetTranslator.RegisterChangeset(changesetInfo);

                mReplicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfo(changesetInfo));
            }

            return changesets;
        }

        /// <summary>
        /// Changes ParentId in place with three cases. -1 means no parent and is left alone. Any
        /// value below -1 is negated and not translated, so -42 becomes 42. Any other value is
        /// translated, and it becomes -1 if unknown.
        /// </summary>
        internal static void ResolveParentChangesets(
            List<ChangesetInfo> changesets,
            ChangesetTranslator csetTranslator)
        {
            foreach (ChangesetInfo changesetInfo in changesets)
            {
                if (changesetInfo.ParentId == -1)
                    continue;

                if (changesetInfo.ParentId < -1)
                {
                    //No parent response, changed it to positive
                    changesetInfo.ParentId = -changesetInfo.ParentId;
                    continue;
                }

                changesetInfo.ParentId = csetTranslator.TranslateChangesetIdToObjectId(
                    changesetInfo.ParentId);
            }
        }

        /// <summary>
        /// Keeps list order and only takes changesets with bIsComplete set. An empty input gives an
        /// empty list.
        /// </summary>
        internal static List<ChangesetInfo> GetCompleteChangesets(
            List<ChangesetInfo> changesets)
        {
            List<ChangesetInfo> completeChangesets = new List<ChangesetInfo>();

            foreach (ChangesetInfo changeset in changesets)
            {
                if (!changeset.bIsComplete)
                    continue;

                completeChangesets.Add(changeset);
            }

            return completeChangesets;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ChangesetTranslator mCsetTranslator;
        ICancelableProcess mCancelableProcess;
    }
}
