/*
 * Allocates or releases the internal buffer of the PlasticBufferedStream layer inside a
 * StreamStack. Both entry points share Get. A stream that is not a StreamStack, or a stack without
 * that layer, is left untouched.
 */
using System.IO;

namespace PlasticPipe.Server
{
    internal static class BufferedStreamBufferAlloc
    {
        internal static void EnsureAlloc(Stream st)
        {
            PlasticBufferedStream buffStream = Get(st);

            if (buffStream == null)
                return;

            buffStream.EnsureBufferAllocated();
        }

        internal static void EnsureFree(Stream st)
        {
            PlasticBufferedStream buffStream = Get(st);

            if (buffStream == null)
                return;

            buffStream.EnsureBufferReleased();
        }

        static PlasticBufferedStream Get(Stream st)
        {
            StreamStack stackStream = st as StreamStack;

            if (stackStream == null)
                return null;

            // The as cast turns any other result into null, which both callers treat as nothing to
            // do.
            return stackStream.GetStream(typeof(PlasticBufferedStream))
                as PlasticBufferedStream;
        }
    }
}
