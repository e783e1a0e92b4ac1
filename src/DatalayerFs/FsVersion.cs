using Codice.CM.Common.Serialization;

namespace DatalayerFs
{
    /// <summary>
    /// The format version is the short at offset 0 of every storage file.
    /// </summary>
    internal static class FsVersion
    {
        internal static short Read(PlasticBinaryReader reader)
        {
            reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            return reader.ReadInt16();
        }

        internal static void Write(PlasticBinaryWriter writer, short fsVersion)
        {
            writer.Seek(0, System.IO.SeekOrigin.Begin);
            writer.Write(fsVersion);
        }
    }
}
