/*
 * Provides one server id shared by every server instance using the same data folder, by keeping a
 * GUID in serverid.conf. The first request reads the file or writes a new GUID while holding a
 * file lock. The result is then cached in memory and returned for every organization, because the
 * organization argument is not used. Double-checked locking keeps the file access to once per
 * instance.
 */
using System;
using System.IO;
using System.Text;


namespace Codice.CM.Server.Locator
{
    public class MultiInstanceServerId : ServerId.IProvider
    {
        Guid ServerId.IProvider.GetServerId(string organization)
        {
            lock (mLock)
            {
                // Fast path: once initialized, the cached id is returned without touching the file
                // system.
                if (mbInitialized)
                    return mId;
            }

            string filePath = Path.Combine(new[] {
                ShareFolder.Get().GetServerDataPath(SERVER_ID_FILE_NAME),
            });

            return DoGetServerId(filePath);
        }

        /// <summary>
        /// Only the first call that reaches initialization uses filePath. Every later call returns
        /// the cached id, whatever path it passes.
        /// </summary>
        public Guid DoGetServerId(string filePath)
        {
            lock (mLock)
            {
                //check the condition, it might be initialized by another thread between locks
                //and now the stored id might be different
                if (mbInitialized)
                    return mId;

                mId = GetOrCreateId(filePath);

                mbInitialized = true;
            }

            return mId;
        }

        static Guid GetOrCreateId(string filePath)
        {
            // OpenOrCreate with ReadWrite sharing lets several processes open the file at once.
            // The read-or-create step is bracketed by FileMutex.Lock and UnLock, and UnLock runs
            // in finally even if reading or writing throws.
            using (FileStream fileStream = new FileStream(
                       filePath, FileMode.OpenOrCreate,
                       FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                FileMutex.Lock(fileStream);

                try
                {
                    // A file holding a parsable GUID keeps its id. An empty file, or content that
                    // does not parse, gets a new GUID written over it.
                    if (TryReadGuid(fileStream, out Guid id))
                        return id;

                    id = Guid.NewGuid();

                    WriteGuid(fileStream, id);

                    return id;
                }
                finally
                {
                    FileMutex.UnLock(fileStream);
                }
            }
        }

        static bool TryReadGuid(FileStream stream, out Guid id)
        {
            id = Guid.Empty;

            // A file just created by OpenOrCreate has length 0, so no reader is built and a new id
            // follows.
            if (stream.Length == 0) return false;

            // leaveOpen is true so that disposing the reader does not close the FileStream, which
            // WriteGuid still needs.
            using (StreamReader sr = new StreamReader(
                       stream,
                       Encoding.UTF8,
                       false,
                       DEFAULT_READWRITE_BUFFER_SIZE,
                       true))
            {
                string guidStr = sr.ReadToEnd();
                return Guid.TryParse(guidStr, out id);
            }
        }

        static void WriteGuid(FileStream stream, Guid id)
        {
            // Rewinds because the reader has already advanced the stream, so the new id is written
            // from the start.
            stream.Position = 0;

            using (StreamWriter sw = new StreamWriter(
                       stream,
                       Encoding.UTF8,
                       DEFAULT_READWRITE_BUFFER_SIZE,
                       true))
            {
                sw.Write(id.ToString());
                stream.SetLength(stream.Position);
            }
        }

        const string SERVER_ID_FILE_NAME = "serverid.conf";
        /// <summary>
        /// 128 bytes covers the 36-character textual form of a GUID.
        /// </summary>
        const int DEFAULT_READWRITE_BUFFER_SIZE = 128;

        Guid mId;
        bool mbInitialized;
        object mLock = new object();
    }
}
