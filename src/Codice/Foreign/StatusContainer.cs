/*
 * Tracks the ordered phases of a sync for a caller that polls progress, along with the final
 * status, exception and result totals. Phases are pushed in order, and pushing one marks the
 * previous one completed. Download, processing and upload phases are added lazily in GetUpdates
 * from the registered progress providers. GetUpdates hands out each completed phase once and keeps
 * returning the running one. Clean trims the list to its first phase after saving the importing
 * total, which Result later adds to the exporting total.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class StatusContainer
    {
        /// <summary>
        /// The same SyncResult instance is returned and refreshed on each read: Objects comes from
        /// the download total and Changesets from GetTotalChangesets.
        /// </summary>
        public SyncResult Result 
        {
            get 
            {
                if (mSyncResult == null)
                    mSyncResult = new SyncResult();

                mSyncResult.Objects = GetTotalFromIdentifier(PhaseIdentifier.Downloading);
                mSyncResult.Changesets = GetTotalChangesets();
                return mSyncResult;
            }
        }

        public List<SyncPhase> GetUpdates()
        {
            // Creates any download, processing or upload phase whose progress has started, before
            // the list is read.
            CheckUncontrolledPhases();

            List<SyncPhase> result = new List<SyncPhase>();
            lock (mLock)
            {
                // Returns unshown phases in order, up to and including the first incomplete one.
                // Example: with [A shown, B completed, C running, D], the call returns [B, C] and
                // marks B shown; later calls return [C] until C completes.
                foreach (SyncPhase phase in mPhaseList)
                {
                    if (phase.IsShown)
                        continue;

                    result.Add(phase);
                    if (!phase.IsCompleted)
                        break;

                    // Only completed phases are marked shown, so a running phase is reported again
                    // on every call.
                    phase.SetAsShown();
                }
            }

            return result;
        }

        public System.Exception Exception 
        {
            get { lock (mLock) 
                    return mException; 
            }
            set { lock (mLock) 
                      mException = value; 
            }
        }

        public SyncStatus Status 
        {
            get { lock (mLock) 
                    return mStatus; 
            }
            set { lock (mLock) 
                      mStatus = value; 
            }
        }

        public void Push(SyncPhase phase)
        {
            lock (mLock)
            {
                mPhaseList.Add(phase);
                // A new phase means the previous one has ended, so it is marked completed here;
                // the first phase has no predecessor.
                if (mPhaseList.Count == 1 /* the first phase*/)
                    return;
                mPhaseList[mPhaseList.Count - 2].SetAsCompleted();
            }
        }

        public bool HasCleaned
        {
            get 
            { 
                lock (mLock) 
                    return mbHasCleaned; 
            }
        }

        public void Clean()
        {
            lock (mLock)
            {
                // The importing total is saved before its phase is removed, so Result can still
                // count it.
                mTotalImporting = GetTotalFromIdentifier(PhaseIdentifier.Importing);
                // Keeps only the first phase. At least one phase must exist: with an empty list
                // the call gets index 1 and count -1 and throws.
                mPhaseList.RemoveRange(1, mPhaseList.Count - 1);
                mbHasCleaned = true;
            }
        }

        internal void SetDownloadProgress(SyncPhase.IStatusProvider downloadProgress)
        {
            mDownloadProgress = downloadProgress;
        }

        internal void SetUploadProgress(SyncPhase.IStatusProvider uploadProgress)
        {
            mUploadProgress = uploadProgress;
        }

        void CheckUncontrolledPhases()
        {
            CheckDownloadPhase();
            CheckProcessingPhase();
            CheckUploadPhase();
        }

        void CheckDownloadPhase()
        {
            // The download phase is added once the download has received objects, and only once.
            if (!CheckNewRunningProgress(
                    mDownloadProgress, PhaseIdentifier.Downloading))
                return;

            SyncPhase newPhase = new SyncPhase(
                PhaseIdentifier.Downloading, 
                "BISYNC_DOWNLOADING",
                mDownloadProgress,
                false);

            Push(newPhase);
        }

        void CheckProcessingPhase()
        {
            if (GetPhaseFromIdentifier(PhaseIdentifier.Processing) != null)
                return;

            SyncPhase downloadPhase = 
                GetPhaseFromIdentifier(PhaseIdentifier.Downloading);

            if (downloadPhase == null)
                return;

            // Processing starts when the download reports all objects received. Pushing it also
            // marks the download phase completed.
            if (downloadPhase.Current != downloadPhase.Total)
                return;

            SyncPhase newPhase = new SyncPhase(
                PhaseIdentifier.Processing,
                "BISYNC_PROCESSING_OBJECTS",
                true);

            Push(newPhase);        
        }

        void CheckUploadPhase()
        {
            if (!CheckNewRunningProgress(
                mUploadProgress, PhaseIdentifier.Uploading))
                return;

            SyncPhase newPhase = new SyncPhase(
                PhaseIdentifier.Uploading, 
                "BISYNC_UPLOADING",
                mUploadProgress,
                true);

            Push(newPhase);

            // No later phase is pushed after Upload to complete it, so an upload already at its
            // total is marked completed here directly.
            if (mUploadProgress.GetCurrent() != mUploadProgress.GetTotal())
                return;

            newPhase.SetAsCompleted();        
        }

        bool CheckNewRunningProgress(
            SyncPhase.IStatusProvider statusProvider, PhaseIdentifier phaseId)
        {
            if (statusProvider == null)
                return false;

            // A provider at 0 has not started, so no phase is created for it yet.
            if (statusProvider.GetCurrent() == 0)
                return false;

            if (GetPhaseFromIdentifier(phaseId) != null)
                return false;

            return true;
        }

        internal SyncPhase GetPhaseFromIdentifier(
            PhaseIdentifier phaseIdentifier)
        {
            lock (mLock)
            {
                foreach (SyncPhase syncPhase in mPhaseList)
                {
                    if (syncPhase.Name == phaseIdentifier)
                        return syncPhase;
                }

                return null;
            }
        }

        long GetTotalChangesets()
        {
            // While the status is Nothing or Conflict, only the current importing total counts.
            // Otherwise the total saved by Clean is added to the export total. Example: 5 saved
            // plus an export total of 3 gives 8.
            if (IsImporting())
                return GetTotalFromIdentifier(PhaseIdentifier.Importing);

            return GetTotalFromIdentifier(PhaseIdentifier.Exporting) + 
                   mTotalImporting;
        }

        long GetTotalFromIdentifier(PhaseIdentifier phaseIdentifier)
        {
            SyncPhase syncPhase = GetPhaseFromIdentifier(phaseIdentifier);
            // A phase not yet created contributes 0.
            if (syncPhase == null)
                return 0;

            return syncPhase.Total;
        }

        bool IsImporting()
        {
            SyncStatus status = Status;
            return status == SyncStatus.Nothing || 
                   status == SyncStatus.Conflict;
        }

        List<SyncPhase> mPhaseList = new List<SyncPhase>();
        SyncResult mSyncResult;     
        System.Exception mException;
        /// <summary>
        /// Starts at Nothing, which IsImporting treats as importing.
        /// </summary>
        SyncStatus mStatus = SyncStatus.Nothing;

        SyncPhase.IStatusProvider mDownloadProgress = null;
        SyncPhase.IStatusProvider mUploadProgress = null;

        bool mbHasCleaned = false;

        long mTotalImporting;

        readonly object mLock = new object();
    }
}
