/*
 * Reads every label of a repository and swaps each label's changeset id for the changeset object
 * id, using the translator that the changeset step filled. It then records the labels as
 * replicated objects, serializes them and stores their count.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;

using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class LabelsCloner
    {
        internal LabelsCloner(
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

        internal void FetchLabels(RepId repId, PackageWriter writer, ReplicatedDataInfo info)
        {
            List<MarkerInfo> labels = mClonerQuery.GetAllLabels(repId, mCancelableProcess);

            // Perform the translation from the changeset ID to the changeset local ID
            // before serialize the information.
            foreach (MarkerInfo marker in labels)
            {
                // An unregistered changeset id becomes -1 here, and the label is written with that
                // value.
                marker.Changeset = mCsetTranslator.TranslateChangesetIdToObjectId(
                    marker.Changeset);

                mReplicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfo(marker));
            }

            ReplicatedObjectBuilder.StoreReplicatedObjects(labels, mReplicatedObjects);

            // Serialization happens after the loop, so every label is written with its translated
            // changeset.
            writer.SerializeLabels(labels);
            info.CreatedLabels = labels.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ChangesetTranslator mCsetTranslator;
        ICancelableProcess mCancelableProcess;
    }
}
