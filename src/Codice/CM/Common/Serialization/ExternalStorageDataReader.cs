/*
 * Reads one externally stored file record from a file or from a given stream: a Unicode volume
 * GUID string followed by a record in the layout PacketFileReader.ReadFileData expects. I/O errors
 * are logged and become a zero size or an empty FileData instead of being thrown.
 */
using System;
using System.IO;
using System.Text;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class ExternalStorageDataReader
    {
        public ExternalStorageDataReader(string file)
        {
            // Opens the file read-only and lets other readers share it; a missing file throws
            // here, outside the Read methods' error handling.
            mStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            mFile = file;
        }

        public ExternalStorageDataReader(Stream stream)
        {
            mStream = stream;
        }

        public int Read(System.Guid volume, ref PacketFileReader.FileData data)
        {
            try
            {
                BinaryReader reader = new BinaryReader(mStream, Encoding.Unicode);
                // Parsing the volume string consumes it, which leaves the reader positioned at the
                // record's mark.
                Guid stVoluming = new Guid(reader.ReadString());

                return PacketFileReader.ReadFileData(reader, ref data);
            }
            catch(IOException ex)
            {
                mLog.ErrorFormat("Error trying to read {0}. {1}", mFile, ex.Message);
                return 0;
            }
        }

        public PacketFileReader.FileData Read(System.Guid volume)
        {
            try
            {
                BinaryReader reader = new BinaryReader(mStream, Encoding.Unicode);
                Guid stVoluming = new Guid(reader.ReadString());

                return PacketFileReader.ReadFileData(reader);
            }
            catch (IOException ex)
            {
                mLog.ErrorFormat("Error trying to read {0}. {1}", mFile, ex.Message);
                return new PacketFileReader.FileData();
            }
        }

        /// <summary>
        /// Closes the underlying stream even when the caller supplied it.
        /// </summary>
        public void Close()
        {
            mStream.Close();
        }

        static readonly ILog mLog = LogManager.GetLogger("ExternalData");

        Stream mStream;
        string mFile = string.Empty;
    }
}
