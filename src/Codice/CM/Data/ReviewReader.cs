/*
 * Turns the review row at the reader's current position into a ReviewInfo for replication. It
 * copies the title, target id and type, status and modified timestamp, then adds the replication
 * fields from the same row.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class ReviewReader
    {
        internal static ReviewInfo Read(
            RepId repId, CmDataReader cmreader)
        {
            // build internal review info
            Review objInfo =
                ObjectManager.GetReview(repId, cmreader);

            ReviewInfo reviewInfo = new ReviewInfo();
            reviewInfo.Id = objInfo.ObjId;
            reviewInfo.RepId = repId;
            reviewInfo.Title = objInfo.Title;
            reviewInfo.TargetId = objInfo.FIdTarget;
            reviewInfo.StatusId = objInfo.Status;
            // The numeric TargetType is cast to ObjectType, and a C# enum cast lets values outside
            // the enum through without a check.
            reviewInfo.TargetType = (ObjectType)objInfo.TargetType;
            reviewInfo.UtcModifiedTimeStamp = objInfo.ModifiedTimeStamp;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                    cmreader.DataConnection.Provider, reviewInfo);
            return reviewInfo;
        }
    }
}
