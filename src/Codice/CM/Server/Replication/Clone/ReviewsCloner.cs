/*
 * Fetches all reviews and review comments for a replication through IClonerQuery, registers each
 * in the shared ReplicatedObjects, and serializes them into the package while setting their counts
 * on the summary info. Reviews are fetched and registered before comments, but comments are
 * written to the package first.
 */
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ReviewsCloner
    {
        internal ReviewsCloner(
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

        internal void FetchReviews(
            RepId repId,
            Serialization.Replication.PackageWriter writer,
            ReplicatedDataInfo info)
        {
            // Both lists are fully fetched and registered before anything is written to the
            // package.
            List<ReviewInfo> reviews = GetReviews(repId);
            List<ReviewCommentInfo> comments = GetReviewComments(repId);

            // Comments are serialized ahead of the reviews they belong to.
            writer.SerializeReviewComments(comments);
            info.CreatedReviewComments = comments.Count;

            writer.SerializeReviews(reviews);
            info.CreatedReviews = reviews.Count;
        }

        List<ReviewInfo> GetReviews(RepId repId)
        {
            List<ReviewInfo> result = mClonerQuery.GetAllReviews(repId, mCancelableProcess);
            foreach (ReviewInfo reviewInfo in result)
            {
                // ReplicatedObjects.Add skips an ObjectId already present and queues empty GUIDs
                // for later resolution.
                mReplicatedObjects.Add(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(reviewInfo));

                // Only changeset targets are rewritten from changeset id to object id; other
                // target types keep their id. The ReviewInfo is changed in place, so the
                // serialized review carries the translated id.
                if (reviewInfo.TargetType == ObjectType.ChangeSet)
                    reviewInfo.TargetId = mCsetTranslator.TranslateChangesetIdToObjectId(reviewInfo.TargetId);
            }

            return result;
        }

        List<ReviewCommentInfo> GetReviewComments(RepId repId)
        {
            List<ReviewCommentInfo> result = mClonerQuery.GetAllReviewComments(repId, mCancelableProcess);
            ReplicatedObjectBuilder.StoreReplicatedObjects(result, mReplicatedObjects);
            return result;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ChangesetTranslator mCsetTranslator;
        ICancelableProcess mCancelableProcess;
    }
}
