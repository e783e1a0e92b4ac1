/*
 * Deletes uploaded file data for merge result revisions that were never committed. It covers the
 * root repository's solved conflicts and, recursively, those of each writable xlink conflict that
 * is not committed. A revision is removed only when it differs from the destination's revision.
 * Null or empty lists remove nothing, and removal errors are logged without being rethrown.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;

using Log = Codice.LogWrapper.LogManager;
using ILog = Codice.LogWrapper.ILog;

namespace Codice.CM.Server.Merge
{
    internal static class RemoveNonCommittedFiles
    {
        internal static void Remove(
            RepId rootRepId,
            MergeConflictArray solvedConflicts,
            List<SolvedWritableXlinkConflict> xlinkConflicts,
            IItemHandler itemHandler)
        {
            RemoveUploadedData(rootRepId, GetRevisionIds(solvedConflicts), itemHandler);

            RemoveForUncommittedXlinks(xlinkConflicts, itemHandler);
        }

        private static void RemoveForUncommittedXlinks(List<SolvedWritableXlinkConflict> xlinkConflicts, IItemHandler itemHandler)
        {
            foreach (SolvedWritableXlinkConflict xlinkConflict in xlinkConflicts)
            {
                // A committed xlink keeps its data, and its children are not visited.
                if (!xlinkConflict.IsCommitted)
                {
                    RemoveUploadedData(
                        xlinkConflict.Source.repInfo.Id,
                        GetRevisionIds(xlinkConflict.Source.PreviousSolvedConflicts),
                        itemHandler);

                    if (xlinkConflict.Children.Count > 0)
                        RemoveForUncommittedXlinks(xlinkConflict.Children, itemHandler);
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty list, which RemoveUploadedData treats as nothing to
        /// remove; entries that are not IntermediateFileConflict are skipped.
        /// </summary>
        private static List<long> GetRevisionIds(MergeConflictArray solvedConflicts)
        {
            if ((solvedConflicts == null) || (solvedConflicts.Count == 0))
                return null;

            List<long> ids = new List<long>();
            foreach (MergeConflict conflict in solvedConflicts)
            {
                IntermediateFileConflict solvedFileConflict = conflict as IntermediateFileConflict;
                if (solvedFileConflict == null)
                    continue;

                // A result equal to the destination's revision is existing data, not an upload, so
                // it is kept.
                if ((solvedFileConflict.ResultRevision != null) &&
                    (solvedFileConflict.ResultRevision.Id != solvedFileConflict.Dst.RevInfo.Id))
                {
                    ids.Add(solvedFileConflict.ResultRevision.Id);
                }
            }
            return ids;
        }

        private static void RemoveUploadedData(RepId repId,
            List<long> uploadedRevs, IItemHandler itemHandler)
        {
            if (null == uploadedRevs ||
                0 == uploadedRevs.Count)
                return;

            // Any failure is logged and swallowed, so a failed removal never breaks the calling
            // merge.
            try
            {
                itemHandler.RemoveFilesData(repId, new LongArray(uploadedRevs.ToArray()));
                mLog.InfoFormat("Removed unlinked revisions data in merge-to (repId:{0}).", repId);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Error removing unlinked revisions data in merge-to (repId:{0}). Error: {1}", 
                    repId, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        private static readonly ILog mLog = Log.GetLogger("Operations");
    }
}
