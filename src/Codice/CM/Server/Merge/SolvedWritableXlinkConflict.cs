/*
 * Node of the tree built while resolving writable xlink conflicts. Each node holds a conflict with
 * its merge source, calculated merge and full path, plus its nested xlink results in Children.
 * IsCommitted is set once its merge has been checked in.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    internal class SolvedWritableXlinkConflict
    {
        internal readonly string FullCmPath;
        internal readonly WritableXlinkConflict Conflict;
        internal readonly MergeSource Source;
        internal readonly CalculateMergeResult Result;
        internal bool IsCommitted;
        internal readonly List<SolvedWritableXlinkConflict> Children =
            new List<SolvedWritableXlinkConflict>();

        internal SolvedWritableXlinkConflict(
            WritableXlinkConflict conflict,
            MergeSource source,
            CalculateMergeResult result,
            string fullCmPath)
        {
            Conflict = conflict;
            Source = source;
            Result = result;
            FullCmPath = fullCmPath;
        }
    }
}
