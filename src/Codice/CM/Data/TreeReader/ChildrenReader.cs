/*
 * Reads a directory's children blob from the current row, where column 0 holds the compression
 * code (2 means compressed) and column 1 holds the data bytes.
 */
namespace Codice.CM.Data.TreeReader
{
    internal class ChildrenReader
    {
        internal int ReadChildrenData(
            CmDataReader cmreader,
            long dirRevId,
            byte[] buffer,
            out bool bIsCompressed)
        {
            short compression = cmreader.Reader.GetInt16(0);

            bIsCompressed = compression == 2;

            return (int)cmreader.Reader.GetBytes(1, 0, buffer, 0, buffer.Length);
        }
    }
}
