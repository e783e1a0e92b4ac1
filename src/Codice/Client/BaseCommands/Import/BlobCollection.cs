/*
 * Holds the blobs read during an import in a dictionary keyed by mark. The dictionary always
 * starts with a zero-size placeholder stored under NO_DATA_BLOB (-1), so a lookup of that mark
 * finds a blob even when no data was given. ImportTimers keeps one shared set of counters for the
 * import's phases, created on first use.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Import
{
    internal class BlobCollection
    {
        internal const int NO_DATA_BLOB = -1;

        internal BlobCollection()
        {
            mBlobs = new Dictionary<long, Blob>();
            AddEmptyBlob();
        }

        internal void AddBlob(Blob b)
        {
            // A repeated mark keeps the first blob; the second one is only logged and neither
            // replaces it nor throws.
            if (mBlobs.ContainsKey(b.Mark))
            {
                mLog.WarnFormat("Blob {0} was already added", b.Mark);
                return;
            }
            mBlobs.Add(b.Mark, b);
        }

        internal bool Exists(long blobMark)
        {
            return mBlobs.ContainsKey(blobMark);
        }

        internal Blob GetBlob(long blobMark)
        {
            if (!mBlobs.ContainsKey(blobMark))
                return null;

            return mBlobs[blobMark];
        }

        internal List<Blob> GetBlobs()
        {
          // Copies the values into a new list, placeholder included, so callers can change the
          // list without affecting the dictionary.
          return new List<Blob>(mBlobs.Values);
        }

        void AddEmptyBlob()
        {
            Blob emptyBlob = new Blob();
            emptyBlob.Size = 0;
            emptyBlob.Mark = NO_DATA_BLOB;
            emptyBlob.Position = 0;
            mBlobs.Add(NO_DATA_BLOB, emptyBlob);
        }

        Dictionary<long, Blob> mBlobs;

        static readonly ILog mLog = LogManager.GetLogger("fast-import");
    }

    internal class ImportTimers
    {
        internal int ProcessedChangesetsCount;
        internal int TotalTimer;
        internal int GetTreeTimer;
        internal int ProcessChangesTimer;
        internal int UploadDataTimer;
        internal int CheckinTimer;
        internal int UpdatingResultTree;
        internal int WriteBlob;
        internal int CalcHashTimer;

        static ImportTimers mImportTimers;

        internal static ImportTimers Get()
        {
            if (mImportTimers == null)
                mImportTimers = new ImportTimers();

            return mImportTimers;
        }
    }
}
