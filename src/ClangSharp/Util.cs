/*
 * Small extension helpers for sequences, strings and byte buffers; GetBomLength uses the boolean
 * All helper to test each table entry against the input's leading bytes.
 */
using ClangSharp.Interop;
using System.Collections.Generic;
using System.Linq;

namespace ClangSharp
{
    public static class Util
    {
        /// <summary>
        /// GetBomLength checks these in this order, and the first entry whose values all match the
        /// input's leading bytes wins.
        /// </summary>
        private static readonly int[][] _boms = new[]
        {
            new []{0xef , 0xbb , 0xbf },
            new[]{0xFE, 0xFF, 0x00, 0x00},
            new[]{0x00, 0x00, 0xFE, 0xFF},
            new[]{0xff, 0xfe},
        };

        /// <summary>
        /// Deferred: the collection is not read until the result is enumerated.
        /// </summary>
        public static IEnumerable<T> Append<T>(this IEnumerable<T> collection, T tail)
        {
            foreach (var i in collection)
            {
                yield return i;
            }
            yield return tail;
        }

        public static IEnumerable<T> Prepend<T>(this IEnumerable<T> collection, T head)
        {
            yield return head;

            foreach (var i in collection)
            {
                yield return i;
            }
        }

        /// <summary>
        /// The end offset is exclusive, so Start 4 and End 10 take 6 characters starting at index
        /// 4.
        /// </summary>
        public static string Substring(this string source, SourceRange range) => source.Substring(range.Start.Offset, range.End.Offset - range.Start.Offset);

        /// <summary>
        /// Stops at the first false, and an empty sequence gives true.
        /// </summary>
        public static bool All(this IEnumerable<bool> collection)
        {
            foreach (var element in collection)
            {
                if (!element)
                {
                    return false;
                }
            }

            return true;
        }

        public static int GetBomLength(this byte[] input)
        {
            foreach (var bom in _boms)
            {
                // Entries longer than the input are skipped, so an empty array returns 0.
                if (input.Length >= bom.Length)
                {
                    bool possibleBom = bom.Select((value, i) => (input[i] == value)).All();
                    if (possibleBom)
                    {
                        return bom.Length;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Range(5, 3) yields 5, 6, 7, and a count of 0 yields nothing.
        /// </summary>
        public static IEnumerable<uint> Range(uint start, uint count)
        {
            for (uint i = 0; i < count; i++)
            {
                yield return start + i;
            }
        }
    }
}
