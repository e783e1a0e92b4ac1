namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Every storage file starts with a short format version and a long content length.
    /// </summary>
    public static class FileHeader
    {
        /// <summary>
        /// 2 + 8 = 10 bytes; the first row starts right after it.
        /// </summary>
        public const int StructSize = sizeof(short) // FsVersion
            + sizeof(long)                          // Length
            ;
    }
}
