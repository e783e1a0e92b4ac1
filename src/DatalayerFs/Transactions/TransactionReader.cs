/*
 * Looks up rows the current transaction has written, by opening its per-type memory-mapped file
 * and handing it to the matching row reader. Each method returns an empty result when the
 * transaction has no file of that kind: the row type's Empty value or an empty list.
 * ReadChangesets is the exception and returns null, so its callers must check for it. Files are
 * opened per call and closed in a finally block. Branch heads come from the key-value file instead
 * of a mapped file.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.Transactions
{
    internal static class TransactionReader
    {
        internal static ChangesetRow ReadChangeset(
            IFindCondition<ChangesetRow> condition,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.GetTransactedFile(TransactionFiles.ObjectType.Changeset);

            // GetTransactedFile returns null when the transaction has no changeset file, so there
            // is nothing to match.
            if (transactedFile == null)
                return ChangesetRow.Empty;

            try
            {
                return ChangesetReader.ReadFirst(condition, transactedFile);
            }
            finally
            {
                // Closing in finally releases the mapped file even when the reader throws.
                transactedFile.Close();
            }
        }

        internal static BranchRow ReadBranch(
            IFindCondition<BranchRow> condition,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.GetTransactedFile(TransactionFiles.ObjectType.Branch);

            if (transactedFile == null)
                return BranchRow.Empty;

            try
            {
                return BranchReader.ReadFirst(condition, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static List<BranchRow> ReadBranches(
            IFindCondition<BranchRow> condition,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.GetTransactedFile(TransactionFiles.ObjectType.Branch);

            // An empty list with zero capacity stands for no transacted branches.
            if (transactedFile == null)
                return new List<BranchRow>(0);

            try
            {
                return BranchReader.Read(condition, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static bool TryGetBranchHead(
            int brId,
            TransactionFiles transactedFiles,
            out int brHead)
        {
            // The whole heads file is deserialized on every call. Repeated lookups in a loop
            // reread it each time.
            Dictionary<int, int> brHeads = GetBranchHeads(transactedFiles);

            if (brHeads.TryGetValue(brId, out brHead))
                return true;

            // On a miss TryGetValue leaves brHead at 0, so it is set to -1 explicitly.
            brHead = -1;
            return false;
        }

        internal static Dictionary<int, int> GetBranchHeads(
            TransactionFiles transactedFiles)
        {
            // The transaction id here comes from ExplicitTransactions rather than from
            // CmCallContext.
            string transactedHeadsFilePath =
                transactedFiles.GetTransactedBranchHeadsFilePath(
                    ExplicitTransactions.GetCurrentTransaction());

            if (!File.Exists(transactedHeadsFilePath))
                return new Dictionary<int, int>(0);

            // Deserialize adds entries with Dictionary.Add, so a branch recorded twice in this
            // file makes the call throw.
            return KeyValuePairSerializer.Deserialize(
                transactedHeadsFilePath);
        }

        internal static List<ChangesetRow> ReadChangesets(
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.GetTransactedFile(
                    TransactionFiles.ObjectType.Changeset);

            // Null, not an empty list, when the transaction has no changeset file.
            if (transactedFile == null)
                return null;

            try
            {
                return ChangesetReader.ReadAll(transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static AttributeRow ReadAttribute(
            IFindCondition<AttributeRow> condition,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.GetTransactedFile(TransactionFiles.ObjectType.Attribute);

            if (transactedFile == null)
                return AttributeRow.Empty;

            try
            {
                return AttributeReader.ReadFirst(condition, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static List<RevisionRow> ReadRevisions(
            IFindCondition<RevisionRow> condition,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.GetTransactedFile(TransactionFiles.ObjectType.Revision);

            // No revision file in this transaction gives an empty list.
            if (transactedFile == null)
                return new List<RevisionRow>(0);

            try
            {
                return RevisionReader.Read(condition, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }
    }
}
