namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Copies a managed byte array into a fixed buffer of a row.
    /// </summary>
    public static class ByteArrayCopier
    {
        public static unsafe void Copy(byte[] source, byte* destination)
        {
            for (int i = 0; i < source.Length; i++)
                destination[i] = source[i];
        }
    }
}
