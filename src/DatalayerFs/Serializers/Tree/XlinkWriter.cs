/*
 * Appends serialized xlinks to a locked storage file over a session that the caller drives. The
 * append writer is acquired only on the first Write. Each Write returns the position where that
 * xlink starts, and Commit or Rollback ends the append. If nothing was written, both Commit and
 * Rollback do nothing.
 */
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Tree
{
    internal class XlinkWriter
    {
        LockedStorageFile mFile;

        PlasticBinaryWriter mWriter;

        internal static XlinkWriter Build(LockedStorageFile file)
        {
            XlinkWriter instance = new XlinkWriter();
            instance.mFile = file;
            return instance;
        }

        XlinkWriter()
        {
        }

        /// <summary>
        /// The returned position is cast to int, and that value is the offset XlinkReader later
        /// seeks to when reading the xlink back.
        /// </summary>
        internal int Write(Xlink xlink)
        {
            if (mWriter == null)
                mWriter = mFile.AcquireBinaryWriterForAppend();

            int position = (int)mWriter.Position;
            SerializedObjectManager.SerializeXlink(xlink, mWriter);
            return position;
        }

        /// <summary>
        /// Does nothing when no Write has acquired a writer, since nothing was appended.
        /// </summary>
        internal void Rollback()
        {
            if (mWriter == null)
                return;

            mFile.RollbackForAppend(mWriter);
        }

        internal void Commit()
        {
            if (mWriter == null)
                return;

            mFile.CommitForAppend(mWriter);
        }
    }
}
