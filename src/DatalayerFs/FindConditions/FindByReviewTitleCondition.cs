using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions {

    /*
    *  Predicate = attribute by ReviewTitle
    *  
    *  First, the ReviewTitle name offsets are retrieved that match the condition,
    *  then each Review will be returned if it holds a Title that is inside the resulted set 
    **/
    internal class FindByReviewTitleCondition : IFindCondition<ReviewRow>
    {
        /// <summary>
        /// Titles live in a separate names file and rows hold only an offset into it, so the text
        /// predicate is resolved to a set of offsets once, before the scan.
        /// </summary>
        internal static IFindCondition<ReviewRow> Build(
            uint orgId, RepId repId, Func<string, bool> reviewTitleCondition, StorageFiles storageFiles)
        {
             // If no title matches, the set is empty and every review is rejected.
             HashSet<long> nameOffsets = NameReader.ReadOffsets(
               reviewTitleCondition,
               storageFiles.GetRepositoryReviewTitlesFile(orgId, repId));

           return new FindByReviewTitleCondition(nameOffsets);
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            // A review matches only when its TitleOffset is one of the offsets read from the
            // titles file.
            return mNameOffsets.Contains(current.TitleOffset);
        }

        FindByReviewTitleCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        HashSet<long> mNameOffsets;
    }
}
