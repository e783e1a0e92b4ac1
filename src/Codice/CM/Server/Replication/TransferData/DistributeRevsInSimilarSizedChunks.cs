using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;

namespace Codice.CM.Server.Replication.TransferData
{
    /* Este código se encarga de balancear la transferencia de blocks entre threads paralelos
     * 1. La idea es que todos los threads tengan más o menos lo mismo para descargar. Por ejemplo, no todos los blocks son del mismo tamaño y 
     * hay threads que acaban de descargar y otros que aún tienen mucho trabajo por hacer.
     * 2. Los blocks pequeños los agrupa en paquetes que se aproximen a 4MB. De lo contrario el overhead de peticiones podría ser muy alto.
    */
    public static class DistributeRevsInSimilarSizedChunks
    {
        const long MB = 1024 * 1024;

        public static List<List<Transfer.Chunk>> Distribute(
            List<RevisionInfo> input,
            int parts)
        {
            // Revisions above 4 MB are cut into 4 MB segments; the rest are packed together into
            // chunks of at most 4 MB.
            List<RevisionInfo> big = input.FindAll( r => r.Size > 4 * MB );
            List<RevisionInfo> small = input.FindAll((r) => r.Size <= 4 * MB);

            List<Transfer.Chunk> bigSize = ExplodeBig(big);
            bigSize.AddRange(GroupSmall(small));

            // With enough chunks, each part gets a contiguous run of them; otherwise each chunk
            // becomes its own part and fewer than parts lists come back.
            if (bigSize.Count >= parts)
                return SplitInParts(bigSize, parts);

            List<List<Transfer.Chunk>> result = new List<List<Transfer.Chunk>>(parts);

            for (int i = 0; i < bigSize.Count; i++)
                result.Add(new List<Transfer.Chunk>() { bigSize[i] });

            return result;
        }

        private static List<List<Transfer.Chunk>> SplitInParts(List<Transfer.Chunk> chunks, int parts)
        {
            // Integer division; the last part takes the remainder. Example: 10 chunks over 3 parts
            // gives 3, 3 and 4.
            int numBlocksPerPart = chunks.Count / parts;
            List<List<Transfer.Chunk>> result = new List<List<Transfer.Chunk>>(parts);

            for (int i = 0; i < parts; i++)
            {
                int skippedBlocks = numBlocksPerPart;

                if (i == parts - 1)
                    skippedBlocks = chunks.Count - numBlocksPerPart * i;

                result.Add(chunks
                        .Skip(numBlocksPerPart * i)
                        .Take(skippedBlocks)
                        .ToList());
            }

            return result;
        }

        private static List<Transfer.Chunk> ExplodeBig(List<RevisionInfo> revs)
        {
            List<Transfer.Chunk> result = new List<Transfer.Chunk>();
            double SIZE = 4 * MB;

            foreach (RevisionInfo rev in revs)
            {
                // Example: a 9 MB revision gives ceil(9/4) = 3 segments, numbered 0 to 2.
                ulong numBlocks = (ulong)Math.Ceiling(((double)rev.Size) / SIZE);

                for (ulong i = 0; i < numBlocks; i++)
                    result.Add(new Transfer.Chunk(new Transfer.Chunk.RevSegment(rev.Id, i, rev.Size)));
            }

            return result;
        }

        private static List<Transfer.Chunk> GroupSmall(List<RevisionInfo> small)
        {
            List<Transfer.Chunk> chunks = new List<Transfer.Chunk>();

            List<Transfer.Chunk.RevSegment> segms = new List<Transfer.Chunk.RevSegment>();
            long size = 0;

            foreach( RevisionInfo rev in small)
            {
                // Flushes the current group before it would exceed 4 MB. On the first revision
                // segms is empty, but size starts at 0 and any small revision fits, so no empty
                // chunk is added.
                if (size + rev.Size > 4 * MB)
                {
                    chunks.Add(new Transfer.Chunk(segms));
                    size = 0;
                    segms = new List<Transfer.Chunk.RevSegment>();
                }

                size += rev.Size;
                segms.Add(new Transfer.Chunk.RevSegment(rev.Id, 0, rev.Size));
            }

            // Adds the last partial group; an empty input yields no chunks.
            if (segms.Count > 0)
                chunks.Add(new Transfer.Chunk(segms));

            return chunks;
        }
    }
}
