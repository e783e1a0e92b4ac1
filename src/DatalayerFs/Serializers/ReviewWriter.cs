namespace DatalayerFs.Serializers
{
    public static class ReviewWriter
    {
        public static void Write(ref ReviewRow row, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ReviewRow>.Write(ref row, file);
        }

        /// <summary>
        /// Overwrites the stored row with the same id; a review not found is left alone.
        /// </summary>
        public static void Update(ref ReviewRow row, IMemoryMappedStorageFile file)
        {
            long offset = ReviewReader.ReadOffset(row.Id, file);
            if (offset == -1)
                return;

            FixedRowFile<ReviewRow>.Update(offset, ref row, file);
        }
    }
}
