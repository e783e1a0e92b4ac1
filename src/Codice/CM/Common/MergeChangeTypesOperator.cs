using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Useful methods to handle MergeChangeType values
    /// </summary>
    public class MergeChangeTypesOperator
    {
        /// <summary>
        /// Check if single MergeChangeType value of the full mask is the
        /// same as another single MergeChangeType value.
        /// </summary>
        /// <param name="types">
        /// The full mask of enabled or disabled MergeChangeType values.
        /// </param>
        /// <param name="matchTo">
        /// A single MergeChangeType value.
        /// </param>
        /// <returns>
        /// True if any single MergeChangeType is the same as matchTo, False otherwise.
        /// </returns>
        public static bool ContainsAny(MergeChangeType types, MergeChangeType matchTo)
        {
            // True when the two masks share at least one flag, not only when they match exactly.
            return (types & matchTo) != 0;
        }

        /// <summary>
        /// Converts a MergeChangeType to a list of MergeChangeType values.
        /// If MergeChangeType is ALL, the result is a list of all single MergeChangeType values.
        /// </summary>
        /// <param name="mergeChangeType">
        /// A full MergeChangeType mask.
        /// </param>
        /// <returns>
        /// A list of single MergeChangeType values.
        /// </returns>
        public static List<MergeChangeType> GetMergeChangeTypes(MergeChangeType mergeChangeType)
        {
            // Results follow this fixed order, not the order of the flag values, and each flag
            // appears at most once.
            List<MergeChangeType> mergeChangeTypes = new List<MergeChangeType>();

            if (ContainsAny(mergeChangeType, MergeChangeType.Copied))
            {
                mergeChangeTypes.Add(MergeChangeType.Copied);
            }
            if (ContainsAny(mergeChangeType, MergeChangeType.Replaced))
            {
                mergeChangeTypes.Add(MergeChangeType.Replaced);
            }
            if (ContainsAny(mergeChangeType, MergeChangeType.Merged))
            {
                mergeChangeTypes.Add(MergeChangeType.Merged);
            }
            if (ContainsAny(mergeChangeType, MergeChangeType.Moved))
            {
                mergeChangeTypes.Add(MergeChangeType.Moved);
            }
            if (ContainsAny(mergeChangeType, MergeChangeType.Deleted))
            {
                mergeChangeTypes.Add(MergeChangeType.Deleted);
            }
            if (ContainsAny(mergeChangeType, MergeChangeType.Added))
            {
                mergeChangeTypes.Add(MergeChangeType.Added);
            }

            return mergeChangeTypes;
        }
    }
}
