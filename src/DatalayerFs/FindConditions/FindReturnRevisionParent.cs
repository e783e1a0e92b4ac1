using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     *  Predicate = return RevisionParent
     *
     *  First, the RevisionRows that belong to the Input Condition are read.
     *  Then their parents that belong to the same block are returned.
     *  
     *  To separate the results from both conditions (searching in return parent)
     *  to performe the profiling Step by step, we have been decided to execute
     *  the condition separately in a first read.
     */
    internal static class FindReturnRevisionParent
    {
        /// <summary>
        /// The child condition is run in a first full read so that its cost can be measured apart
        /// from the parent lookup.
        /// </summary>
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            IFindCondition<RevisionRow> childrenCondition, StorageFiles storageFiles)
        {
            List<RevisionRow> childrenRevs = RevisionReader.Read(
                childrenCondition,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId)
            );

            // Duplicates fold together in the set, so a parent shared by many children is returned
            // once.
            HashSet<int> parentRevIds = GetParentRevIds(childrenRevs);

            // The returned condition drives a second scan that selects the parents by id.
            return new FindByRevisionIds(parentRevIds);
        }

        private static HashSet<int> GetParentRevIds(List<RevisionRow> childrenRevs)
        {
            HashSet<int> parentRevs = new HashSet<int>();

            foreach (RevisionRow row in childrenRevs)
            {
                // Parent ids are taken as stored, with no filtering.
                parentRevs.Add(row.ParentId);
            }

            return parentRevs;
        }
    }
}
