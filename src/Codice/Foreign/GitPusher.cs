using System;
using System.IO;
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class GitPusher
    {
        public long Written { get { return mCommitExporter.PackBuilder.Written; } }
        public long ObjectCount { get { return mCommitExporter.PackBuilder.ObjectCount; } }
        public CommitExporter CommitExporter { get { return mCommitExporter; } }

        public GitPusher(string url, string user, string pwd, StatusContainer statusContainer)
        {
            mRemote = CreateRemote(url, user, pwd);
            mRepository = CreateTmpRepository();

            mCommitExporter = new CommitExporter(mRepository);
            mStatusContainer = statusContainer;
        }

        /// <summary>
        /// A credential failure becomes ForeignSCMInvalidCredentialsException; any other connect
        /// failure becomes a localizable error carrying the original message.
        /// </summary>
        internal void Initialize()
        {
            try
            {
                mRemote.Connect(RemoteDirection.Push);
                mbIsRemoteConnected = true;
            }
            catch (InvalidCredentialsException)
            {
                throw new ForeignSCMInvalidCredentialsException();
            }
            catch (Exception ex)
            {
                throw new ForeignSCMLocalizableException("BISYNC_CONNECT_EXCEPTION", new string[] { ex.Message });
            }
        }

        public Dictionary<string, string> Upload()
        {
            SyncPhase packagingPhase = new SyncPhase(
                PhaseIdentifier.Packaging, "BISYNC_PACKAGING", new CreatePackageProgress(mCommitExporter.PackBuilder), false);

            mStatusContainer.Push(packagingPhase);

            mStatusContainer.SetUploadProgress(new UploadPackageProgress(mRemote));

            // Update errors are read only after the upload returns. The packaging phase is then
            // completed, and the uploading phase only if the status container has one.
            mRemote.Upload(mCommitExporter.PackBuilder, mCommitExporter.UpdateRefs);

            Dictionary<string, string> errors = mRemote.UpdateErrors;

            packagingPhase.SetAsCompleted();

            var uploadingPhase = mStatusContainer.GetPhaseFromIdentifier(PhaseIdentifier.Uploading);
            if (uploadingPhase != null)
                uploadingPhase.SetAsCompleted();

            return errors;
        }

        /// <summary>
        /// The working directory is deleted before the repository is disposed; TmpFolder swallows
        /// any deletion failure.
        /// </summary>
        public void Dispose()
        {
            if (mbIsRemoteConnected)
                mRemote.Disconnect();

            TmpFolder.DeleteFolder(mRepository.Info.WorkingDirectory);
            mRepository.Dispose();
        }

        Remote CreateRemote(string url, string user, string pwd)
        {
            Remote remote = new Remote(
                url,
                GitConstants.GIT_REFS_HEADS + "*");

            remote.Credentials = new System.Net.NetworkCredential(user, pwd);
            return remote;
        }

        Repository CreateTmpRepository()
        {
            // A GUID-named folder under the system temp path keeps each pusher's repository
            // separate.
            string tmpFilePath = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            Directory.CreateDirectory(tmpFilePath);
            return Repository.Init(tmpFilePath, false, new RepositoryOptions());
        }

        Remote mRemote;
        Repository mRepository;

        StatusContainer mStatusContainer;
        CommitExporter mCommitExporter;

        bool mbIsRemoteConnected;
    }
}
