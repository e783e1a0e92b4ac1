/*
 * Holds the block-level colored regions for the left and right sides of a two-way diff, and can
 * produce an independent copy of them.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffRegions
    {
        public List<ColorTextRegion> Left;
        public List<ColorTextRegion> Right;

        public DiffRegions()
        {
            Left = new List<ColorTextRegion>();
            Right = new List<ColorTextRegion>();
        }

        /// <summary>
        /// Builds new lists sized to the source counts and fills them with ColorTextRegion.Clone
        /// results, so changing a cloned region or list does not touch the source. A null argument
        /// throws NullReferenceException when its Left list is read.
        /// </summary>
        public static DiffRegions Clone(DiffRegions diffRegions)
        {
            DiffRegions clonedDiffRegions = new DiffRegions();

            clonedDiffRegions.Left = new List<ColorTextRegion>(diffRegions.Left.Count);
            clonedDiffRegions.Right = new List<ColorTextRegion>(diffRegions.Right.Count);

            foreach (ColorTextRegion colorTextRegion in diffRegions.Left)
            {
                clonedDiffRegions.Left.Add(colorTextRegion.Clone());
            }

            foreach (ColorTextRegion colorTextRegion in diffRegions.Right)
            {
                clonedDiffRegions.Right.Add(colorTextRegion.Clone());
            }

            return clonedDiffRegions;
        }
    }
}
