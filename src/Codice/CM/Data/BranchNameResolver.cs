/*
 * Builds full slash-separated branch paths by following parent links. For example, a root branch
 * "main" becomes "/main", and its child "task" becomes "/main/task". Both public entry points
 * first gather every branch in the ancestry through GetInvolvedBranchesById, which keeps asking
 * the data provider for parents not yet loaded. They then resolve each branch recursively, sharing
 * one full-name cache per call so each ancestor is built once. A parent id of -1 marks a root, and
 * a parent that cannot be found raises BR_NOT_FOUND.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public static class BranchNameResolver
    {
        /// <summary>
        /// Overwrites each branch's BranchName in place with its full path. Unlike
        /// GetFullBranchNamesByBrId, this loop does not skip null entries.
        /// </summary>
        public static void ResolveBranchNames(
            RepId repId, IList branches, IDataProvider brNamesDataProvider)
        {
            Dictionary<long, IBranchNameResolverData> branchesById =
                GetInvolvedBranchesById(repId, branches, brNamesDataProvider);

            // The in-place overwrite relies on this cache. A branch's full path is cached before
            // its BranchName is replaced, so its replaced name is never read again to build a
            // child's path.
            Dictionary<long,string> fullNamesByIdCache = new Dictionary<long, string>();

            foreach (IBranchNameResolverData branch in branches)
            {
                branch.BranchName = ResolveBranchName(
                    branch, branchesById, fullNamesByIdCache);
            }
        }

        /// <summary>
        /// Delegates to the batch lookup with a one-element id array and throws BR_NOT_FOUND when
        /// the provider returns no branch for brId.
        /// </summary>
        public static string GetFullBranchName(
            RepId repId, long brId, IDataProvider brNamesDataProvider)
        {
            long[] brIds = new long[] { brId };

            Dictionary<long, string> fullNamesByBrId = GetFullBranchNamesByBrId(
                repId, brIds, brNamesDataProvider);

            string fullName;
            if (fullNamesByBrId.TryGetValue(brId, out fullName))
                return fullName;

            throw new CmException("BR_NOT_FOUND", brId);
        }

        /// <summary>
        /// Returns the name cache itself, so the result also holds every ancestor resolved on the
        /// way. For example, asking for task's id also yields "/main" under main's id. Ids the
        /// provider does not return are absent.
        /// </summary>
        public static Dictionary<long, string> GetFullBranchNamesByBrId(
            RepId repId, ICollection<long> brIds, IDataProvider brNamesDataProvider)
        {
            List<IBranchNameResolverData> branches =
                brNamesDataProvider.GetBranchNameResolverDatas(repId, brIds);

            Dictionary<long, IBranchNameResolverData> branchesById =
                GetInvolvedBranchesById(repId, branches, brNamesDataProvider);

            Dictionary<long, string> fullNamesByIdCache = new Dictionary<long, string>();

            foreach (IBranchNameResolverData branch in branches)
            {
                if (branch != null)
                    ResolveBranchName(branch, branchesById, fullNamesByIdCache);
            }

            return fullNamesByIdCache;
        }

        /// <summary>
        /// Memoized recursion whose depth equals the branch's depth. A branch reached from several
        /// children is resolved once per cache.
        /// </summary>
        static string ResolveBranchName(
            IBranchNameResolverData br,
            Dictionary<long, IBranchNameResolverData> branchesById,
            Dictionary<long, string> fullNamesByIdCache)
        {
            string brFullName;
            if (fullNamesByIdCache.TryGetValue(br.BranchId, out brFullName))
                return brFullName;

            // A root contributes only "/" plus its own name, which ends the recursion.
            if (br.ParentBranchId == -1)
            {
                brFullName = "/" + br.BranchName;
                fullNamesByIdCache[br.BranchId] = brFullName;
                return brFullName;
            }

            IBranchNameResolverData parentBranch;
            // A parent missing from the gathered map is reported against the child's id, not the
            // parent's.
            if (!branchesById.TryGetValue(br.ParentBranchId, out parentBranch))
            {
                throw new CmException("BR_NOT_FOUND", br.BranchId);
            }

            // The parent's full path is built first, so caching happens bottom-up from the root.
            brFullName =
                ResolveBranchName(parentBranch, branchesById, fullNamesByIdCache) +
                "/" + br.BranchName;

            fullNamesByIdCache[br.BranchId] = brFullName;

            return brFullName;
        }

        /// <summary>
        /// Each round queries only the parent ids not yet in the result. The loop stops when a
        /// round finds none. If the provider omits a requested parent, the next round finds nothing
        /// new, and the gap surfaces later as BR_NOT_FOUND.
        /// </summary>
        static Dictionary<long, IBranchNameResolverData> GetInvolvedBranchesById(
            RepId repId,
            IList /* of IBranchNameResolverData */ branches,
            IDataProvider brNamesDataProvider)
        {
            Dictionary<long, IBranchNameResolverData> result =
                new Dictionary<long, IBranchNameResolverData>();

            AddBranchesToCache(branches, result);

            Dictionary<long, object> missingParentIds =
                FindMissingParents(branches, result);

            while (missingParentIds.Count > 0)
            {
                List<IBranchNameResolverData> parentBranches =
                    brNamesDataProvider.GetBranchNameResolverDatas(repId, missingParentIds.Keys);

                AddBranchesToCache(parentBranches, result);

                missingParentIds = FindMissingParents(parentBranches, result);
            }

            return result;
        }

        /// <summary>
        /// The dictionary is used as a set with null values. Null entries, roots, already known
        /// parents and repeated parent ids are skipped.
        /// </summary>
        static Dictionary<long, object> FindMissingParents(
            IList /* of IBranchNameResolverData */ branches,
            Dictionary<long, IBranchNameResolverData> branchesById)
        {
            Dictionary<long, object> result = new Dictionary<long, object>();

            foreach (IBranchNameResolverData branch in branches)
            {
                if (branch == null || branch.ParentBranchId == -1)
                    continue;

                if (branchesById.ContainsKey(branch.ParentBranchId))
                    continue;

                if (result.ContainsKey(branch.ParentBranchId))
                    continue;

                result.Add(branch.ParentBranchId, null);
            }

            return result;
        }

        /// <summary>
        /// A later entry with an id already present replaces the earlier one.
        /// </summary>
        static void AddBranchesToCache(
            IList /* of IBranchNameResolverData */ branches,
            Dictionary<long, IBranchNameResolverData> branchesById)
        {
            foreach (IBranchNameResolverData branch in branches)
            {
                if (branch == null)
                    continue;

                branchesById[branch.BranchId] = branch;
            }
        }

        /// <summary>
        /// Minimal resolver data. Only the name can be set, which is what ResolveBranchNames
        /// overwrites.
        /// </summary>
        public class Data : IBranchNameResolverData
        {
            public long BranchId { get { return mId; } }
            public long ParentBranchId { get { return mParentId; } }

            public string BranchName
            {
                get { return mName; }
                set { mName = value; }
            }

            public Data(long brId, long parentId, string name)
            {
                mId = brId;
                mParentId = parentId;
                mName = name;
            }

            long mId;
            long mParentId;
            string mName;
        }

        /// <summary>
        /// Returns data for the given ids. The lookup methods tolerate fewer entries than requested
        /// and null entries.
        /// </summary>
        public interface IDataProvider
        {
            List<IBranchNameResolverData> GetBranchNameResolverDatas(
                RepId repId, ICollection<long> brIds);
        }
    }
}
