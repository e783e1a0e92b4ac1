/*
 * Reorders paired left/right diff regions into on-screen order. Left[i] and Right[i] are zipped
 * into pairs, sorted with a comparer that maps each pair's start lines through the virtual line
 * mapping, and unzipped into a new DiffRegions. Pairs stay together throughout, so the two lists
 * keep matching indexes after sorting.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Client.Differences.Graphic;

namespace XDiffGui.Semantic
{
    public static class DiffRegionsSorter
    {
        /// <summary>
        /// Returns a new DiffRegions and leaves the input unchanged. The loop is bounded by
        /// Left.Count, so Right needs at least as many entries as Left, or indexing throws.
        /// </summary>
        public static DiffRegions Sort(VirtualLinesMapping mapping, DiffRegions diffRegions)
        {
            List<ColorTextRegionPair> colorTextRegionPairs =
                new List<ColorTextRegionPair>(diffRegions.Left.Count);

            for (int i = 0; i < diffRegions.Left.Count; i++)
            {
                ColorTextRegionPair colorTextRegionPair = new ColorTextRegionPair();

                colorTextRegionPair.Left =
                    diffRegions.Left[i];
                colorTextRegionPair.Right =
                    diffRegions.Right[i];

                colorTextRegionPairs.Add(colorTextRegionPair);
            }

            // List.Sort is not stable, so pairs that compare equal may swap order.
            colorTextRegionPairs.Sort(
                new ColorTextRegionPairByInitialLineComparer(mapping));

            DiffRegions sortedDiffRegions = new DiffRegions();

            foreach (ColorTextRegionPair colorTextRegionPair in colorTextRegionPairs)
            {
                sortedDiffRegions.Left.Add(colorTextRegionPair.Left);
                sortedDiffRegions.Right.Add(colorTextRegionPair.Right);
            }

            return sortedDiffRegions;
        }

        class ColorTextRegionPair
        {
            internal ColorTextRegion Left;
            internal ColorTextRegion Right;
        }

        /// <summary>
        /// Orders pairs first by a reference virtual line and then, on a tie, by a reference real
        /// line. Null pairs sort before non-null ones.
        /// </summary>
        class ColorTextRegionPairByInitialLineComparer : IComparer<ColorTextRegionPair>
        {
            internal ColorTextRegionPairByInitialLineComparer(VirtualLinesMapping mapping)
            {
                mLeftMappingIndex = new VirtualMappingIndex(mapping.Left);
                mRightMappingIndex = new VirtualMappingIndex(mapping.Right);
            }

            public int Compare(ColorTextRegionPair xRegionPair, ColorTextRegionPair yRegionPair)
            {
                if (object.ReferenceEquals(xRegionPair, yRegionPair))
                    return 0;

                if (xRegionPair == null || yRegionPair == null)
                {
                    if (xRegionPair != null)
                        return 1;
                    return -1;
                }

                int xReferenceInitialVirtualLine =
                    GetReferenceInitialVirtualLine(mLeftMappingIndex, mRightMappingIndex, xRegionPair.Left, xRegionPair.Right);

                int yReferenceInitialVirtualLine =
                    GetReferenceInitialVirtualLine(mLeftMappingIndex, mRightMappingIndex, yRegionPair.Left, yRegionPair.Right);

                if (xReferenceInitialVirtualLine != yReferenceInitialVirtualLine)
                {
                    if (xReferenceInitialVirtualLine > yReferenceInitialVirtualLine)
                        return 1;
                    return -1;
                }

                int xInitialRealLine = GetReferenceInitialRealLine(xRegionPair);
                int yInitialRealLine = GetReferenceInitialRealLine(yRegionPair);

                if (xInitialRealLine > yInitialRealLine)
                    return 1;
                if (yInitialRealLine > xInitialRealLine)
                    return -1;
                return 0;
            }

            /// <summary>
            /// Picks which side's start line defines the pair's position. If one region has no
            /// lines, the other side is used. If the left start line maps to a different virtual
            /// line than its real line, the right side's virtual line is used instead.
            /// </summary>
            int GetReferenceInitialVirtualLine(
                VirtualMappingIndex leftIndex,
                VirtualMappingIndex rightIndex,
                ColorTextRegion leftRegion,
                ColorTextRegion rightRegion)
            {
                int initialLeftVirtualLine = leftIndex.GetLineIndex(leftRegion.InitialLine);
                int initialRightVirtualLine = rightIndex.GetLineIndex(rightRegion.InitialLine);

                if (leftRegion.LineCount == 0)
                    return initialRightVirtualLine;
                if (rightRegion.LineCount == 0)
                    return initialLeftVirtualLine;

                if (initialLeftVirtualLine != leftRegion.InitialLine)
                    return initialRightVirtualLine;

                return initialLeftVirtualLine;
            }

            /// <summary>
            /// Real-line tiebreak. It uses the non-empty side when one side has no lines, and
            /// otherwise the smaller of the two start lines.
            /// </summary>
            int GetReferenceInitialRealLine(ColorTextRegionPair regionPair)
            {
                if (regionPair.Left.LineCount == 0)
                    return regionPair.Right.InitialLine;
                if (regionPair.Right.LineCount == 0)
                    return regionPair.Left.InitialLine;

                return Math.Min(regionPair.Left.InitialLine, regionPair.Right.InitialLine);
            }

            readonly VirtualMappingIndex mLeftMappingIndex;
            readonly VirtualMappingIndex mRightMappingIndex;
        }
    }
}
