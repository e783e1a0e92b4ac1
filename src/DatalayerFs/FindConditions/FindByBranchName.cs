/*
 * Filters branches by name without reading names per row. Build runs the name test once over the
 * repository's branch names file through NameReader.ReadOffsets. A row then matches when its
 * NameOffset is one of the returned offsets.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    class FindByBranchName : IFindCondition<BranchRow>
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<string, bool> branchNameCondition,
            StorageFiles storageFiles)
        {
            HashSet<long> offsets = NameReader.ReadOffsets(
                branchNameCondition,
                storageFiles.GetRepositoryBranchNamesFile(ipId, repId));

            return new FindByBranchName(offsets);
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mNameOffsets.Contains(current.NameOffset);
        }

        /// <summary>
        /// The constructor is private, so the offsets always come from Build.
        /// </summary>
        FindByBranchName(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        HashSet<long> mNameOffsets;
    }
}
