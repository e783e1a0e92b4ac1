/*
 * Writes a git pack to a stream for a list of changesets and reports progress as an export sync
 * phase. For each changeset it looks up the mapped commit SHA and reads the objects recorded for
 * that commit. It adds those objects and then the commit itself to a GitPackBuilder, which skips
 * SHAs it has already packed. The builder requires WriteHeaders first and Flush last, because
 * Flush goes back to patch the object count into the header and appends the checksum.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.GitRepo.Pack
{
    public static class GitServerPackBuilder
    {
        public static void PackChangesets(
            ChangesetList changesets,
            Stream stream,
            ReadonlySyncStorage storage,
            StatusContainer status)
        {
            // The status is set to 1 before any changeset is processed. Because of the
            // post-increment at the end of the loop, the status after the nth changeset is n.
            int count = 1;

            SyncPhase phase = new SyncPhase(PhaseIdentifier.Exporting,
                "BISYNC_EXPORTING",
                changesets.GetChangesetCount());

            phase.SetCurrentStatus(count);
            status.Push(phase);

            mLog.DebugFormat("Going to create git package");

            GitPackBuilder packBuilder = new GitPackBuilder(stream, storage.GetObjectsFolder());

            packBuilder.WriteHeaders();

            // Commit object lists are stored under the parent of the objects folder.
            CommitObjectsStorage commitObjStorage = new CommitObjectsStorage(
                Path.GetDirectoryName(
                    storage.GetObjectsFolder()));

            while (changesets.HasMoreChangeset())
            {
                long changesetId = changesets.NextChangeset().ChangesetId;

                string csetCommitSha = storage.GetChangesetMapping(changesetId);

                // A changeset with no git mapping aborts the whole pack. The phase is left
                // uncompleted and the stream holds partial output.
                if (ForeignRevision.IsNullOrEmpty(csetCommitSha))
                    throw new Exception(String.Format("The changeset cs:{0} git mapping wasn't found", changesetId));

                mLog.DebugFormat("Going to pack objects for commit: {0}", csetCommitSha);

                List<LibGit2Sharp.ObjectId> writtenObjects = commitObjStorage.ReadCommitObjects(csetCommitSha);

                foreach (LibGit2Sharp.ObjectId objectId in writtenObjects)
                    packBuilder.Add(objectId.Sha);

                // Lastly we add the commit object.
                packBuilder.Add(csetCommitSha);

                phase.CurrentItemName = changesetId.ToString();
                phase.SetCurrentStatus(count++);
            }

            packBuilder.Flush();

            phase.SetAsCompleted();
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
