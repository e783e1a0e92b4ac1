/*
 * Builds find conditions over link realization rows that match by link id or owner instead of by
 * the row's own fields. The merge-links builder reads the repository links file once, keeping only
 * links whose name is in a fixed set of merge kinds. It then gathers their ids into a hash set, so
 * each row test is a single lookup of the row's LinkId. The owner condition works the same way:
 * owner names are resolved to ids before any row is tested.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    //This condition builder matches ALL merge-links in the repository!
    //You must combine it with another find condition, or with startRevisionFilter!
    internal static class FindOnlyMergeLinks
    {
        /// <summary>
        /// Reads the whole links file while the condition is being built, not while rows are
        /// matched, so each Build call pays for one pass over that file.
        /// </summary>
        internal static IFindCondition<LinkRealizationRow> Build(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            //FindByLinkNameCondition builder requires Func<string,bool>
            FindByLinkNameCondition condition = FindByLinkNameCondition.Build(
                orgId,
                repId,
                delegate (string name)
                {
                    // The HashSet uses the default string comparer, so names must match exactly,
                    // case included.
                    return mMergeLinkNames.Contains(name);
                },
                storageFiles);

            //collect the merge-links
            List<LinkRow> mergeLinkRows = DatalayerFs.Serializers.LinkReader.Read(condition,
                storageFiles.GetRepositoryLinksFile(orgId, repId));

            //store link-Ids in a hashset
            HashSet<int> linkIds = new HashSet<int>();
            // Duplicate ids collapse in the set; if the repository has no merge links, the set is
            // empty and the returned condition matches no row.
            foreach (LinkRow row in mergeLinkRows)
            {
                linkIds.Add(row.Id);
            }

            return new FindByLinkRealizationLinkIds(linkIds);
        }

        /// <summary>
        /// The five link names treated as merges; links with any other name are never collected.
        /// </summary>
        static readonly HashSet<string> mMergeLinkNames = new HashSet<string>
        {
            "merge",
            "cherrypick",
            "intervalcherrypick",
            "cherrypicksubtractive",
            "intervalcherrypicksubtractive"
        };
    }

    /// <summary>
    /// Matches a row only when its LinkId is in the set given to the constructor; the set is kept,
    /// not copied.
    /// </summary>
    internal class FindByLinkRealizationLinkIds : IFindCondition<LinkRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByLinkRealizationLinkIds(HashSet<int> linkIds)
        {
            mLinkIds = linkIds;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mLinkIds.Contains(current.LinkId);
        }

        readonly HashSet<int> mLinkIds;
    }

    /// <summary>
    /// Applies a caller-supplied predicate to each row's LinkId, used when the link type is given
    /// as an integer condition.
    /// </summary>
    internal class FindByLinkRealizationLinkIdCondition : IFindCondition<LinkRealizationRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByLinkRealizationLinkIdCondition(Func<int, bool> linkIdCondition)
        {
            mLinkIdCondition = linkIdCondition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mLinkIdCondition(current.LinkId);
        }

        readonly Func<int, bool> mLinkIdCondition;
    }

    internal class FindByLinkRealizationOwner : IFindCondition<LinkRealizationRow>
    {
        /// <summary>
        /// Private constructor: instances come from Build, which resolves owner names to ids first.
        /// </summary>
        FindByLinkRealizationOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<LinkRealizationRow> Build(
            uint orgId, RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            // For example, if ownerNameCondition matches two users whose seid ids are 3 and 8, a
            // row matches only when its OwnerId is 3 or 8.
            return new FindByLinkRealizationOwner(
                SeidQuery.FindRepositorySeidIdsForName(orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        readonly HashSet<int> mOwnerIds;
    }
}
