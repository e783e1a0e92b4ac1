/*
 * Keeps a two-way, in-memory mapping between foreign reference names and repository branches. The
 * mapping is backed by sync storage that records a reference name and a changeset id for each
 * branch id. The constructor seeds the map with the main branch as "master". InitializeMappings
 * then registers every branch that already has a stored mapping and pairs the repository's
 * branches with the given references. GetBranchReference and GetReferenceNameFromBranch resolve
 * names in either direction and register each new pair they derive; GetBranchReference may also
 * create the branch and writes its mapping to storage. A stored changeset id of -1 marks a tag
 * branch, and -1 is also what callers get back for a branch with no stored mapping.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class BranchReferenceMapper : PlasticBranchNameResolver.IBranchFinder
    {
        public BranchReferenceMapper(
            RepositoryInfo repInfo,
            SyncStorage syncStorage)
        {
            mRepInfo = repInfo;
            mSyncStorage = syncStorage;

            // Runs first so the main branch is bound to "master" before stored mappings load;
            // because MapReferenceBranch skips branches already mapped, a stored reference for the
            // main branch is never registered.
            MapMainBranches();
        }

        /// <summary>
        /// InitializeBranches fills the maps from storage before BuildMappings runs, so branches
        /// that are already mapped keep their stored reference name instead of getting a derived
        /// one.
        /// </summary>
        public IList<BranchReferenceMap> InitializeMappings(IList<ForeignReference> references)
        {
            IList<BranchInfo> brInfos = InitializeBranches();
            return BuildMappings(references, brInfos);
        }

        public BranchInfo GetBranchReference(
            ForeignReference reference, long csetId)
        {
            return GetBranchReference(reference.Name, csetId);
        }

        /// <summary>
        /// Resolution order: a mapped reference returns its branch with no storage write. Otherwise
        /// the resolver derives a full name and an existing branch with that name is reused. If no
        /// such branch exists, one is created at csetId under the resolved parent, with -1 as the
        /// parent id when there is none.
        /// </summary>
        internal BranchInfo GetBranchReference(
            string refName, long csetId)
        {
            BranchInfo branch;

            if (mReferenceBranchMap.TryGetValue(refName, out branch))
                return branch;

            PlasticBranchNameResolver.NameInfo nameInfo = PlasticBranchNameResolver.GetValidBranchName(
                refName, mReferenceBranchMap, this);

            branch = PlasticOperations.GetBranchInfo(
                mRepInfo, nameInfo.GetFullName());

            bool bWasNull = branch == null;

            if (branch == null)
            {
                branch = PlasticOperations.CreateBranch(
                    mRepInfo,
                    nameInfo.ShortName,
                    nameInfo.ParentBranchId,
                    csetId);
            }

            // Only a branch created here whose name starts with "/tag-" is stored with -1, which
            // IsTagBranch later reads as a tag; an existing branch keeps the caller's csetId.
            if (bWasNull && IsTagBranchName(branch.Name))
                csetId = -1;

            // Registering before saving means a later call with the same refName hits the map and
            // skips the lookup, creation and storage write.
            MapReferenceBranch(refName, branch);

            SaveForeignReferenceInBranch(branch.Id, refName, csetId);

            return branch;
        }

        /// <summary>
        /// Same name resolution as GetBranchReference but read-only: nothing is created, mapped or
        /// saved, so the name of an unmapped reference is recomputed on each call.
        /// </summary>
        internal string GetBranchNameFromReference(string refName)
        {
            BranchInfo branch;

            if (mReferenceBranchMap.TryGetValue(refName, out branch))
                return branch.BranchName;

            PlasticBranchNameResolver.NameInfo nameInfo = PlasticBranchNameResolver.GetValidBranchName(
                refName, mReferenceBranchMap, this);

            return nameInfo.GetFullName();
        }

        /// <summary>
        /// Derives a reference name for a branch that has none. For example, "/main/task/fix"
        /// becomes "/master/task/fix", then "master-task-fix" after the leading slash is dropped
        /// and slashes turn into dashes, then passes through EscapeCharacters. A taken name gets a
        /// numeric suffix, and the result is registered.
        /// </summary>
        internal string GetReferenceNameFromBranch(BranchInfo branch)
        {
            string refName;

            if (mBranchReferenceMap.TryGetValue(branch.BranchName, out refName))
                return refName;

            string refNameStr = branch.BranchName;

            int slashIdx = refNameStr.LastIndexOf('/');

            // A name with no '/' at all cannot be converted and throws.
            if (slashIdx == -1)
                throw new System.Exception(Localization.GetString("BISYNC_WRONG_BRANCH_NAME"));

            if (refNameStr.StartsWith("/main/"))
                refNameStr = "/master/" + refNameStr.Substring(6);

            string baseReferenceName = refNameStr.Substring(1).Replace('/', '-');

            baseReferenceName = ForeignBranchConstants.EscapeCharacters(baseReferenceName);

            string notExistingRefName = GetNotExistingReferenceName(
                baseReferenceName, mReferenceBranchMap);

            // Registering makes later calls return the same name and keeps
            // GetNotExistingReferenceName from handing it to another branch.
            MapReferenceBranch(notExistingRefName, branch);

            return notExistingRefName;
        }

        internal void SaveForeignReferenceInBranch(
            long brId, string reference, long csetId)
        {
            mSyncStorage.SaveBranchMapping(brId, reference, csetId);
        }

        /// <summary>
        /// Returns the changeset id stored with the branch's mapping, or -1 when the branch has no
        /// mapping; tag branches also store -1.
        /// </summary>
        internal long LoadForeignReferenceFromBranch(long brId)
        {
            TranslatedForeignReference translatedForeignReference =
                mSyncStorage.GetBranchMapping(brId);

            if (translatedForeignReference == null)
                return -1;

            return translatedForeignReference.CsetId;
        }

        internal bool IsTagBranch(long brId)
        {
            TranslatedForeignReference translatedForeignReference =
                mSyncStorage.GetBranchMapping(brId);

            if (translatedForeignReference == null)
                return false;

            return translatedForeignReference.CsetId == -1;
        }

        /// <summary>
        /// A tag branch, stored with -1, also reports false here, the same as a branch with no
        /// mapping.
        /// </summary>
        public bool IsAlreadyMapped(long brId)
        {
            return LoadForeignReferenceFromBranch(brId) != -1;
        }

        /// <summary>
        /// Returns the Changeset of the BranchInfo captured when the reference was mapped, not a
        /// fresh query; -1 for an unmapped reference.
        /// </summary>
        internal long GetOriginalBranchHead(string refName)
        {
            BranchInfo branch;

            if (mReferenceBranchMap.TryGetValue(refName, out branch))
                return branch.Changeset;

            return -1;
        }

        /// <summary>
        /// Loads every branch of the repository and registers those with a stored mapping under
        /// their stored reference name; branches without one are returned but stay unmapped.
        /// </summary>
        IList<BranchInfo> InitializeBranches()
        {
            IList<BranchInfo> brInfos = PlasticOperations.GetBranches(mRepInfo);

            for (int i = 0; i < brInfos.Count; i++)
            {
                TranslatedForeignReference translatedForeignReference =
                    mSyncStorage.GetBranchMapping(brInfos[i].Id);

                if (translatedForeignReference != null)
                    MapReferenceBranch(
                        translatedForeignReference.Reference,
                        brInfos[i]);
            }

            return brInfos;
        }

        /// <summary>
        /// The result has one entry per branch, paired with the reference whose name matches the
        /// branch's reference name when there is one. It is followed by one entry with a null
        /// branch for each reference that no branch matched.
        /// </summary>
        IList<BranchReferenceMap> BuildMappings(
            IList<ForeignReference> references, IList<BranchInfo> brInfos)
        {
            Dictionary<string, ForeignReference> refInfos = new Dictionary<string, ForeignReference>();

            foreach (ForeignReference refInfo in references)
            {
                // Dictionary.Add throws if two references share a name.
                refInfos.Add(refInfo.Name, refInfo);
            }

            IList<BranchReferenceMap> result = new List<BranchReferenceMap>();

            foreach (BranchInfo brInfo in brInfos)
            {
                // For an unmapped branch this also registers a newly derived name.
                string refName = GetReferenceNameFromBranch(brInfo);
                ForeignReference refInfo;

                if (!refInfos.TryGetValue(refName, out refInfo))
                {
                    refInfo = null;
                }
                else
                {
                    // Removing matched references leaves only the unmatched ones for the loop
                    // below.
                    refInfos.Remove(refName);
                }

                result.Add(new BranchReferenceMap(brInfo, refInfo));
            }

            foreach (ForeignReference refInfo in refInfos.Values)
            {
                result.Add(new BranchReferenceMap(null, refInfo));
            }

            return result;
        }

        void MapMainBranches()
        {
            BranchInfo mainBranch =
                PlasticOperations.GetMainBranch(mRepInfo);

            MapReferenceBranch("master", mainBranch);
        }

        /// <summary>
        /// Keyed by branch name only: an already-mapped branch is left untouched, so the first
        /// reference registered for a branch wins. The reference must not already be bound to
        /// another branch, or the second Add throws.
        /// </summary>
        void MapReferenceBranch(string reference, BranchInfo branch)
        {
            if (mBranchReferenceMap.ContainsKey(branch.BranchName))
                return;

            mBranchReferenceMap.Add(branch.BranchName, reference);
            mReferenceBranchMap.Add(reference, branch);
        }

        static bool IsTagBranchName(string brName)
        {
            return brName.StartsWith("/tag-");
        }

        /// <summary>
        /// Returns the name unchanged when it is free; otherwise it appends -0, -1 and so on, so
        /// "fix" with "fix" and "fix-0" taken gives "fix-1".
        /// </summary>
        static string GetNotExistingReferenceName(
            string referenceName,
            Dictionary<string, BranchInfo> referenceBranchMap)
        {
            if (!referenceBranchMap.ContainsKey(referenceName))
                return referenceName;

            int referenceId = 0;
            string notExistingRefName;
            do
            {
                notExistingRefName = referenceName + "-" + referenceId++;
            } while (referenceBranchMap.ContainsKey(notExistingRefName));

            return notExistingRefName;
        }

        /// <summary>
        /// Lets the name resolver look up branches by full name in this mapper's repository.
        /// </summary>
        BranchInfo PlasticBranchNameResolver.IBranchFinder.GetBranchInfo(string brFullName)
        {
            return PlasticOperations.GetBranchInfo(mRepInfo, brFullName);
        }

        RepositoryInfo mRepInfo;
        SyncStorage mSyncStorage;

        /// <summary>
        /// MapReferenceBranch updates both maps together: branch name to reference name here, and
        /// reference name to branch below.
        /// </summary>
        Dictionary<string, string> mBranchReferenceMap = new Dictionary<string, string>();
        Dictionary<string, BranchInfo> mReferenceBranchMap = new Dictionary<string, BranchInfo>();
    }
}
