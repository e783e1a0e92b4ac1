using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// The differences between two sequences, in the order they were found.
    /// </summary>
    [Serializable]
    public class DiffCollection : List<ItemDiff>
    {
        /// <summary>
        /// The search finds differences from the end backwards; this puts them in file order.
        /// </summary>
        public void InvertedOrder()
        {
            Reverse();
        }

        /// <summary>
        /// Equal when both hold equal differences in the same order.
        /// </summary>
        public override bool Equals(object obj)
        {
            DiffCollection other = obj as DiffCollection;

            if (other == null || other.Count != Count)
                return false;

            for (int i = 0; i < Count; i++)
            {
                if (!this[i].Equals(other[i]))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return Count;
        }
    }
}
