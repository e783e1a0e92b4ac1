/*
 * Holds trigger data queued per GUID until it is read and cleared. A single shared instance,
 * created on the first call to Get, keeps a Hashtable that maps each GUID to an ArrayList of
 * registrations. Adds and removals take the writer lock, and lookups take the reader lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    /// <summary>
    /// Fields shared by both registration kinds. Subclasses add the item map and, for check-ins,
    /// the changeset text.
    /// </summary>
    internal class TriggerOperationData
    {
        internal RepId RepId;
        internal long BrId;
        internal string Comment;
    }

    internal class TriggerAddData : TriggerOperationData
    {
        internal Dictionary<object, ItemChanged> Items;
    }

    internal class TriggerCheckInData : TriggerOperationData
    {
        internal Dictionary<object, ItemChanged> Items;
        internal string Changesets;
    }

    internal class PendingTriggerCache
    {
        internal static PendingTriggerCache Get()
        {
            if (mInstance == null)
            {
                mInstance = new PendingTriggerCache();
            }

            return mInstance;
        }

        internal void RegisterPendingAddTrigger(
            RepId repId,
            long brId,
            Guid trId,
            Dictionary<object, ItemChanged> items,
            string comment)
        {
            TriggerAddData addData = new TriggerAddData();
            addData.RepId = repId;
            addData.BrId = brId;
            addData.Items = items;
            addData.Comment = comment;

            DoAddPendingTriggerData(trId, addData);
        }

        internal void RegisterPendingCheckInTrigger(
            RepId repId,
            long brId,
            Guid trId,
            Dictionary<object, ItemChanged> items,
            string csets,
            string comment)
        {
            TriggerCheckInData addData = new TriggerCheckInData();
            addData.RepId = repId;
            addData.BrId = brId;
            addData.Items = items;
            addData.Comment = comment;
            addData.Changesets = csets;

            DoAddPendingTriggerData(trId, addData);
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, or null when the id has no entry.
        /// </summary>
        internal IList GetPendingTriggerData(Guid trId)
        {
            // A timeout of -1 waits without limit for the lock.
            mLock.AcquireReaderLock(-1);
            try
            {
                return mPendingTriggerData[trId] as IList;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Removing an id that is not present does nothing.
        /// </summary>
        internal void CleanPendingTriggerData(Guid trId)
        {
            mLock.AcquireWriterLock(-1);
            try
            {
                mPendingTriggerData.Remove(trId);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        internal bool Contains(Guid trId)
        {
            mLock.AcquireReaderLock(-1);
            try
            {
                return mPendingTriggerData.Contains(trId);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        PendingTriggerCache()
        {
            mPendingTriggerData = new Hashtable();
            mLock = new ReaderWriterLock();
        }

        /// <summary>
        /// Entries keep their registration order. One list can mix add and check-in data, so
        /// readers must check each entry's type.
        /// </summary>
        void DoAddPendingTriggerData(Guid trId, object data)
        {
            mLock.AcquireWriterLock(-1);
            try
            {
                IList addData = mPendingTriggerData[trId] as IList;
                if (addData == null)
                {
                    addData = new ArrayList();
                    mPendingTriggerData[trId] = addData;
                }

                addData.Add(data);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        static PendingTriggerCache mInstance;

        Hashtable mPendingTriggerData;
        ReaderWriterLock mLock;
    }
}
