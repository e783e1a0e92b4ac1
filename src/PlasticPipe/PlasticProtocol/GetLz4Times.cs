/*
 * Reads the LZ4 compression and decompression timing counters from the LZ4 layer stacked inside a
 * writer's stream. It reports zero when the writer's inner stream is not a StreamStack or holds no
 * such layer. All three methods repeat the same lookup: one fills both counters as out parameters,
 * and each of the other two returns a single counter.
 */
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Lz4;


namespace PlasticPipe.PlasticProtocol
{
    internal static class GetLz4Times
    {
        internal static void FromWriter(
            PlasticBinaryWriter writer,
            out long compressMsec,
            out long uncompressMsec)
        {
            // The "as" cast gives null for any other stream type, so the stack lookup is skipped
            // rather than throwing.
            StreamStack stackStream = writer.GetInnerStream() as StreamStack;
            PlasticLz4Stream lz4Stream = null;

            if (stackStream != null)
            {
                // A null result from GetStream passes through the cast and falls into the zero
                // branch below.
                lz4Stream = (PlasticLz4Stream)stackStream.GetStream(
                    typeof(PlasticLz4Stream));
            }

            // Both out parameters must be assigned on every path, so the missing-layer case sets
            // both to zero before returning.
            if (lz4Stream == null)
            {
                compressMsec = 0;
                uncompressMsec = 0;
                return;
            }

            compressMsec = lz4Stream.GetCompressTimeMsec();
            uncompressMsec = lz4Stream.GetUncompressTimeMsec();
        }

        internal static long FromWriterCompressMsec(PlasticBinaryWriter writer)
        {
            StreamStack stackStream = writer.GetInnerStream() as StreamStack;
            PlasticLz4Stream lz4Stream = null;

            if (stackStream != null)
            {
                lz4Stream = (PlasticLz4Stream)stackStream.GetStream(
                    typeof(PlasticLz4Stream));
            }

            if (lz4Stream == null)
                return 0;

            return lz4Stream.GetCompressTimeMsec();
        }

        internal static long FromWriterUncompressMsec(PlasticBinaryWriter writer)
        {
            StreamStack stackStream = writer.GetInnerStream() as StreamStack;
            PlasticLz4Stream lz4Stream = null;

            if (stackStream != null)
            {
                lz4Stream = (PlasticLz4Stream)stackStream.GetStream(
                    typeof(PlasticLz4Stream));
            }

            if (lz4Stream == null)
                return 0;

            return lz4Stream.GetUncompressTimeMsec();
        }
    }
}
