/*
 * Static helpers for exporting changesets to Git. They find the root revision of changeset 0,
 * build a Git commit from a changeset and its storage mappings, and rewrite symlink files as
 * ASCII.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitExportChangesetOperations
    {
        public static long GetZeroRootRevId(
            IItemHandler itemHandler,
            RepId repId)
        {
            TreeNode zeroTreeRoot = itemHandler.GetChangesetTree(repId,
                0, "/", TreeOptions.None).Data;

            // The zero changeset has to exist; the assertion stops here if its tree is missing.
            CmAssert.AssertIsNotNull(zeroTreeRoot, "Missing zero changeset");

            return zeroTreeRoot.RevInfo.Id;
        }

        /// <summary>
        /// The author is the name resolved from the owner's SEID. The parent and each merge source
        /// are translated to foreign ids through the storage. Extended commit info stored for the
        /// changeset is read into the commit after it is built, and with no merges the commit keeps
        /// only its parent.
        /// </summary>
        public static GitCommit BuildGitCommit(
            SyncStorage readonlyStorage,
            ChangesetInfo changeset, 
            ChangesetList list)
        {
            var userInfo = Client.Common.UserInfo.Get();
            string author = userInfo.GetNameFromSeidOnDefaultServer(changeset.Owner);

            string parentMapping = readonlyStorage.GetChangesetMapping(changeset.ParentId);

            GitCommit commit = new GitCommit(
                author,
                changeset.Comment,
                GetForeignDateTime(changeset),
                null,
                parentMapping);

            readonlyStorage.ReadExtendedGitCommitInfo(changeset.ChangesetId, commit);

            List<long> merges = list.GetMerges(changeset);

            if (merges == null || merges.Count == 0)
                return commit;
            
            foreach (long merge in merges)
            {
                commit.AddMerge(readonlyStorage.GetChangesetMapping(merge));
            }

            return commit;
        }

        /// <summary>
        /// Rewrites each symlink file in place from UTF-16 to ASCII. A null list does nothing.
        /// </summary>
        public static void ConvertSymlinks(List<string> symlinks)
        {
            if (symlinks == null)
                return;

            foreach (string symlinkTmpPath in symlinks)
            {
                SymlinkConverter.ConvertEncodingFromUnicodeToAscii(symlinkTmpPath);
            }
        }

        /// <summary>
        /// The commit date is the changeset's local timestamp.
        /// </summary>
        static DateTime GetForeignDateTime(ChangesetInfo changeset)
        {
            return changeset.LocalTimeStamp;
        }
    }
}
