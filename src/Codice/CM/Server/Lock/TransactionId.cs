/*
 * Identifies a transaction. An explicit transaction is known by its non-empty Guid. An implicit
 * one, with an empty Guid, is known by the thread that created the id. It serves both as a value
 * and as an equality comparer for dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Lock
{
    public class TransactionId
        : IEqualityComparer<TransactionId>, IEquatable<TransactionId>
    {
        public TransactionId(Guid trId)
        {
            mExplicitTransactionId = trId;

            // The thread id is captured at construction, so an implicit id must be built on the
            // thread that runs the transaction.
            if (IsImplictTransaction)
                mImplicitTransactionId = ThreadInfo.GetCurrentThreadId();
        }

        public bool IsImplictTransaction
        {
            get { return mExplicitTransactionId == Guid.Empty;  }
        }

        public long ImplicitTransactionId
        {
            get { return mImplicitTransactionId;  }
        }

        public Guid ExplicitTransactionId
        {
            get { return mExplicitTransactionId; }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TransactionId);
        }

        public override int GetHashCode()
        {
            if (IsImplictTransaction)
                return mImplicitTransactionId.GetHashCode();

            return mExplicitTransactionId.GetHashCode();
        }

        public bool Equals(TransactionId other)
        {
            if (other == null)
                return false;

            // Explicit ids leave the implicit field at 0, so in effect they compare by Guid alone.
            // Two implicit ids are equal only when they come from the same thread.
            if (mExplicitTransactionId != other.mExplicitTransactionId)
                return false;

            return mImplicitTransactionId == other.mImplicitTransactionId;
        }

        /// <summary>
        /// The comparer methods treat null safely: two nulls are equal, and null hashes to 0.
        /// </summary>
        public bool Equals(TransactionId x, TransactionId y)
        {
            if (x == null)
                return y == null;

            return x.Equals(y);
        }

        public int GetHashCode(TransactionId obj)
        {
            if (obj != null)
                return obj.GetHashCode();

            return 0;
        }

        long mImplicitTransactionId;
        Guid mExplicitTransactionId;
    }
}
