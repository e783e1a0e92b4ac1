/*
 * Writes an external storage record, a volume GUID string followed by the file record from
 * PacketFileReader.WriteFileData, to a file it creates or to a supplied stream.
 */
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    public class ExternalStorageDataWriter
    {
        public ExternalStorageDataWriter(string file)
        {
            // FileMode.Create replaces any existing file with that name.
            mStream = new FileStream(file, FileMode.Create, FileAccess.Write);
        }

        public ExternalStorageDataWriter(Stream stream)
        {
            mStream = stream;
        }

        public void WriteData(
            System.Guid volume, int size, PacketFileReader.FileData data)
        {
            PlasticBinaryWriter writer =
                new PlasticBinaryWriter(mStream, Encoding.Unicode);
            writer.WriteString(volume.ToString());

            PacketFileReader.WriteFileData(data, size, writer);
        }

        public void Close()
        {
            mStream.Close();
        }

        Stream mStream;
    }
}
