/*
 * Holds the left and right line lists that TextDiffInfoCalculator fills, with each entry being a
 * line number or 0 for padding.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class VirtualLinesMapping
    {
        public List<int> Left;
        public List<int> Right;

        public VirtualLinesMapping()
        {
            Left = new List<int>();
            Right = new List<int>();
        }

        /// <summary>
        /// Copies each int into new lists sized to the source, so the clone and the original can be
        /// edited independently. A null argument throws when its Left list is read.
        /// </summary>
        public static VirtualLinesMapping Clone(VirtualLinesMapping mapping)
        {
            VirtualLinesMapping clonedDiffRegions = new VirtualLinesMapping();

            clonedDiffRegions.Left = new List<int>(mapping.Left.Count);
            clonedDiffRegions.Right = new List<int>(mapping.Right.Count);

            foreach (int line in mapping.Left)
            {
                clonedDiffRegions.Left.Add(line);
            }

            foreach (int line in mapping.Right)
            {
                clonedDiffRegions.Right.Add(line);
            }

            return clonedDiffRegions;
        }
    }
}
