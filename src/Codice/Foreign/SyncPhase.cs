/*
 * One step of a sync, with a name, a localization key and progress figures. The three constructors
 * give a phase a fixed total, a live IStatusProvider, or an indeterminate flag. Without a
 * provider, progress comes from values set through SetStatus. StatusContainer sets the completion
 * and shown flags, and the poller reads them, under a per-phase lock.
 */
namespace Codice.Foreign
{
    public class SyncPhase
    {
        /// <summary>
        /// Polled on each read of Total and Current, so implementations return live counts.
        /// </summary>
        public interface IStatusProvider
        {
            long GetTotal();
            long GetCurrent();
        }

        public string Key
        {
            get { return mKey; }
        }

        public PhaseIdentifier Name
        { 
            get { return mName; }
        }

        public bool IsIndeterminate
        { 
            get { return mIndeterminate; }
        }

        public bool IsCompleted 
        {
            get { lock (mLock) return mCompleted; }
        }

        public bool IsShown
        {
            get { lock (mLock) return mShown; }
        }

        public bool IsDataSize
        {
            get { lock (mLock) return mbIsDataSize; }
        }

        public long Total
        {
            get 
            {
                // A provider overrides the stored total, so SetStatus and
                // SetAsCompletedWithDiscarded change nothing visible for provider-backed phases.
                if (mStatusProvider != null)
                    return mStatusProvider.GetTotal();

                lock (mLock)
                {
                    return mTotal;
                }
            }
        }

        public long Current
        {
            get 
            {
                // A completed phase reports full progress, whatever value was last set.
                if (mCompleted)
                    return Total;

                if (mStatusProvider != null)
                    return mStatusProvider.GetCurrent();

                lock (mLock)
                {
                    return mCurrentItem;
                }
            }
        }

        public string CurrentItemName
        {
            get { lock (mLock) return mCurrentItemName; }
            set { lock (mLock) mCurrentItemName = value; }
        }

        public SyncPhase(PhaseIdentifier name, string key, long total)
            : this(name, key, false)
        {
            mTotal = total;
        }

        /// <summary>
        /// Provider-backed phases are never indeterminate. bIsDataSize is set for the upload phase,
        /// whose provider counts bytes.
        /// </summary>
        public SyncPhase(
            PhaseIdentifier name, string key, 
            IStatusProvider statusProvider, bool bIsDataSize)
            : this(name, key, false)
        {
            mStatusProvider = statusProvider;
            mbIsDataSize = bIsDataSize;
        }

        public SyncPhase(PhaseIdentifier name, string key, bool indeterminate)
        {
            mName = name;
            mKey = key;
            mIndeterminate = indeterminate; 
        }

        public void SetAsCompletedWithDiscarded(int nDiscarded)
        {
            lock (mLock)
            {
                // Example: a total of 10 with 2 discarded leaves 8, and Current then also reports
                // 8.
                mTotal -= nDiscarded;
                mCompleted = true;
            }
        }

        public void SetAsCompleted()
        {
            lock (mLock)
            {
                mCompleted = true;
            }
        }

        public void SetAsShown()
        {
            lock (mLock)
            {
                mShown = true;
            }
        }

        public void SetCurrentStatus(long current)
        {
            // -1 means the current total is kept.
            SetStatus(current, -1);
        }

        public void SetStatus(long current, long total)
        {
            lock (mLock)
            {
                mCurrentItem = current;
                // Example: SetStatus(4, -1) sets Current to 4 and leaves Total as it was;
                // SetStatus(4, 10) sets both.
                if (total == -1)
                    return;
                mTotal = total;
            }
        }

        string mCurrentItemName = string.Empty;
        string mKey;

        PhaseIdentifier mName;
        bool mbIsDataSize;
        bool mCompleted;
        bool mShown;
        bool mIndeterminate;
        long mCurrentItem;
        long mTotal;

        IStatusProvider mStatusProvider = null;

        object mLock = new object();
    }
}
