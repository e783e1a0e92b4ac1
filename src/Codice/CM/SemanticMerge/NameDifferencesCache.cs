/*
 * Groups differences by the identifier of their declaration, so every difference sharing a name
 * can be fetched with one dictionary lookup. The constructor builds the map once, and Remove keeps
 * it consistent by dropping a key when its group empties, so HasDifferences stays true only while
 * some named difference is left. Differences whose identifier is null are never stored, so none of
 * the other methods can return them.
 */
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    internal class NameDifferencesCache
    {
        internal NameDifferencesCache(IList<Difference> differencesList)
        {
            mNameDifferences = BuildNameDifferencesCache(differencesList);
        }

        internal bool HasDifferences()
        {
            return mNameDifferences.Count > 0;
        }

        /// <summary>
        /// Returns the cache's own list, not a copy, so a later Remove changes what the caller
        /// holds. A null or unknown name gives null, not an empty list.
        /// </summary>
        internal List<Difference> GetSameNameDifferences(string name)
        {
            if (name == null)
                return null;

            List<Difference> sameNameDifferences;

            if (mNameDifferences.TryGetValue(name, out sameNameDifferences))
                return sameNameDifferences;

            return null;
        }

        /// <summary>
        /// Builds a new list on every call, so callers may change it freely. Within a name the
        /// input order is kept, but the groups come in dictionary order.
        /// </summary>
        internal List<Difference> GetDifferences()
        {
            List<Difference> result = new List<Difference>();
            foreach (List<Difference> differences in mNameDifferences.Values)
            {
                result.AddRange(differences);
            }
            return result;
        }

        /// <summary>
        /// Unnamed or unknown nodes are ignored. Removing the last difference of a name also
        /// removes the key, so GetSameNameDifferences then returns null for it.
        /// </summary>
        internal void Remove(Difference node)
        {
            if (node.Declaration.Identifier == null)
                return;

            List<Difference> differences;

            if (!mNameDifferences.TryGetValue(node.Declaration.Identifier, out differences))
                return;

            differences.Remove(node);

            if (differences.Count != 0)
                return;

            mNameDifferences.Remove(node.Declaration.Identifier);
        }

        Dictionary<string, List<Difference>> BuildNameDifferencesCache(
            IList<Difference> differencesList)
        {
            Dictionary<string, List<Difference>> result = new Dictionary<string, List<Difference>>();

            if (differencesList == null || differencesList.Count == 0)
                return result;

            foreach (Difference root in differencesList)
            {
                if (root.Declaration.Identifier == null)
                    continue;

                List<Difference> differences;
                // Duplicate identifiers share one list: two differences both identified as Foo
                // give one key Foo with two entries, in input order.
                if (result.TryGetValue(root.Declaration.Identifier, out differences))
                    differences.Add(root);
                else
                {
                    differences = new List<Difference>();
                    differences.Add(root);
                    result.Add(root.Declaration.Identifier, differences);
                }
            }

            return result;
        }

        Dictionary<string, List<Difference>> mNameDifferences;
    }
}
