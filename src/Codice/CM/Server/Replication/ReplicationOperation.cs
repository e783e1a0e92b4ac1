/*
 * Abstract base for a replication operation that a subclass runs with Execute and may stop with
 * Cancel. Status and completion are tracked under one lock so other threads can poll them. A
 * status stored through SetStatus or SetErrorStatus takes precedence over the subclass's live
 * DoGetStatus. InitOperationCallContext has to run before GetLocalCallContext returns anything
 * other than null.
 */
using System;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    public abstract class ReplicationOperation : IDisposable
    {
        public abstract ReplicationOperationBasicInfo
            GetReplicationOperationInfo();

        public abstract RepId GetOperationRepId();

        internal void InitOperationCallContext(CmCallContext ctx)
        {
            mLocalCallContext = new LocalCallContext(ctx);
        }

        internal LocalCallContext GetLocalCallContext()
        {
            return mLocalCallContext;
        }

        /// <summary>
        /// DoGetStatus runs while mLock is held, so an override must not wait on another thread
        /// that needs this lock.
        /// </summary>
        internal ReplicationStatus GetStatus()
        {
            lock(mLock)
            {
                if (mStatus != null)
                    return mStatus;

                return DoGetStatus();
            }
        }

        /// <summary>
        /// Replaces any earlier status, so GetStatus reports Error from then on until SetStatus
        /// stores something else.
        /// </summary>
        internal void SetErrorStatus(Exception e)
        {
            lock(mLock)
            {
                mStatus = new ReplicationStatus();

                mStatus.Status = EnumReplicationStatus.Error;

                mStatus.ErrorException = e;
            }
        }

        internal bool IsFinished()
        {
            lock(mLock)
            {
                return mbIsFinished;
            }
        }

        protected abstract ReplicationStatus DoGetStatus();

        internal abstract void Cancel();
        internal abstract void Execute();

        public virtual void Dispose()
        {
        }

        protected void SetStatus(ReplicationStatus st)
        {
            lock(mLock)
            {
                mStatus = st;
            }
        }

        /// <summary>
        /// One-way flag: nothing in this class ever clears it.
        /// </summary>
        protected void SetAsFinished()
        {
            lock(mLock)
            {
                mbIsFinished = true;
            }
        }

        protected object mLock = new object();
        protected ReplicationStatus mStatus;
        bool mbIsFinished;
        protected LocalCallContext mLocalCallContext;

        protected ReplicationOperation() { }
    }
}
