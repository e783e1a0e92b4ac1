/*
 * Exposes gzip compress and uncompress entry points that always throw NotSupportedException, so
 * any caller reaching them fails.
 */
namespace Codice.Client.BaseCommands
{
    internal static class GzipLib
    {
        public static byte[] GzipCompress(byte[] inputData)
        {
            throw new System.NotSupportedException("gzip is not supported");
        }

        public static byte[] GzipUncompress(byte[] inputData, int inputDataLen)
        {
            throw new System.NotSupportedException("gzip is not supported");
        }
    }
}
