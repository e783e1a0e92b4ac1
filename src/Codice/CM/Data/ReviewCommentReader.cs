/*
 * Turns the review comment row at the reader's current position into a ReviewCommentInfo for
 * replication. It copies the id, location spec, owning review id and revision id, then reads the
 * replication fields from the same row. The comment is loaded through ObjectManager's
 * replica-specific getter.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class ReviewCommentReader
    {
        internal static ReviewCommentInfo Read(
            RepId repId, CmDataReader cmreader)
        {
            // build internal review info
            ReviewComment objInfo = (ReviewComment)
                ObjectManager.GetReviewCommentForReplica(repId, cmreader);

            ReviewCommentInfo reviewCommentInfo = new ReviewCommentInfo();
            reviewCommentInfo.Id = objInfo.ObjId;
            reviewCommentInfo.RepId = repId;
            reviewCommentInfo.LocationSpec = objInfo.LocationSpec;
            reviewCommentInfo.ReviewId = objInfo.FIdReview;
            reviewCommentInfo.RevisionId = objInfo.FIdRevision;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                    cmreader.DataConnection.Provider, reviewCommentInfo);
            return reviewCommentInfo;
        }
    }
}
