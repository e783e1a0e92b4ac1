/*
 * Indexes string rules into buckets keyed by a fixed-length slice of each rule, so a lookup
 * returns only rules sharing that slice with the path. The caller's IKeyGenerator picks the slice
 * (head or tail); rules are sorted longest first and the key length is that of the shortest rule.
 * After loading, any bucket of 50 or more rules is split again on a longer key taken from its own
 * shortest rule. Lookups recompute the key at each nested level and return the final flat list, or
 * null when a level has no bucket.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Commands.Matcher
{
    class DistributedStringRuleList
    {
		private DistributedStringRuleList() { }

        internal static DistributedStringRuleList Build(
           List<string> rules,
           IKeyGenerator keyGenerator,
           IEqualityComparer<string> pathComparer)
        {
            var instance = new DistributedStringRuleList();
            instance.Initialize(rules, keyGenerator, pathComparer);
            return instance;
        }

        internal IList<string> GetRulesForPath(string path)
        {
            if (mDistributedRules == null)
                return null;

            return mDistributedRules.GetRules(path);
        }

        private void Initialize(
            List<string> rules,
            IKeyGenerator keyGenerator,
            IEqualityComparer<string> pathComparer)
        {
            // With no rules the index stays null and GetRulesForPath returns null for every path.
            if (rules.Count == 0)
                return;

            // Sorts the caller's list in place; longest-first order is what lets starts-with
            // lookups return the first match as the longest.
            if (rules.Count > 1)
            {
                IComparer<string> reverseLengthComparer = new ReverseLengthComparer();
                rules.Sort(reverseLengthComparer);
            }

            // After the sort the last rule is the shortest, so every rule yields a full-length
            // key; e.g. rules "/a/b", "/a", "/c" give keySize 2 and keys "/a", "/a", "/c".
            int keySize = rules[rules.Count - 1].Length;

            mDistributedRules = new DistributedList(keyGenerator, keySize, pathComparer);

            foreach (string rule in rules)
            {
                mDistributedRules.AddRule(rule);
            }

            mDistributedRules.SplitBigValues(pathComparer);
        }

        /// <summary>
        /// Longer strings sort first and equal lengths compare as equal; List.Sort is not stable,
        /// so rules of the same length may end up in any order.
        /// </summary>
        class ReverseLengthComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                if (x.Length == y.Length)
                    return 0;

                if (x.Length >= y.Length)
                    return -1;

                return 1;
            }
        }

        interface IPartialList
        {
            IList<string> GetRules(string path);
            void AddRule(string rule);
        }

        /// <summary>
        /// Leaf bucket holding rules in insertion order; it ignores the path, so callers must
        /// already have narrowed the path to this bucket.
        /// </summary>
        class SimpleList : IPartialList
        {
            internal static bool IsSimpleList(IPartialList partialList)
            {
                return partialList is SimpleList;
            }

            public IList<string> GetRules(string path)
            {
                return mRules;
            }

            public void AddRule(string rule)
            {
                mRules.Add(rule);
            }

            IList<string> mRules = new List<string>();
        }

        /// <summary>
        /// Inner node mapping keys of length mKeySize to child buckets, which start as SimpleLists
        /// and may later be replaced by deeper DistributedLists.
        /// </summary>
        class DistributedList : IPartialList
        {
            internal DistributedList(
                IKeyGenerator keyGenerator, int keySize,
                IEqualityComparer<string> pathComparer)
            {
                mKeyGenerator = keyGenerator;
                mRules = new Dictionary<string, IPartialList>(pathComparer);
                mKeySize = keySize;
            }

            /// <summary>
            /// Returns null when no bucket has the path's key, so callers must treat null as no
            /// candidates.
            /// </summary>
            public IList<string> GetRules(string path)
            {
                string key = GetKey(path);

                IPartialList partialList;

                if (!mRules.TryGetValue(key, out partialList))
                    return null;

                return partialList.GetRules(path);
            }

            public void AddRule(string rule)
            {
                string key = GetKey(rule);

                IPartialList ruleList;

                if (!mRules.TryGetValue(key, out ruleList))
                {
                    ruleList = new SimpleList();
                    mRules[key] = ruleList;
                }

                ruleList.AddRule(rule);
            }

            /// <summary>
            /// Keys are copied first because entries are replaced while iterating. A bucket is left
            /// alone when it holds fewer than 50 rules, when its shortest rule is exactly the
            /// current key length so there is nothing more to key on, or when re-keying puts all
            /// its rules in one child; e.g. 60 rules under "/sr" whose shortest is 5 long are
            /// re-keyed on five characters.
            /// </summary>
            internal void SplitBigValues(IEqualityComparer<string> pathComparer)
            {
                IList<string> keys = new List<string>(mRules.Keys);

                foreach (string key in keys)
                {
                    IPartialList partialList;
                    if (!mRules.TryGetValue(key, out partialList))
                        continue;

                    if (!SimpleList.IsSimpleList(partialList))
                        continue;

                    var rules = partialList.GetRules(null);
                    if (rules.Count < SIZE_TO_SPLIT)
                        continue;

                    // Rules are still longest first, so the last one is the shortest and sets the
                    // child key length.
                    int keySize = rules[rules.Count - 1].Length;

                    if (keySize == mKeySize)
                        continue;

                    DistributedList dist = ConverToDistributed(
                        keySize, rules, pathComparer);

                    // A split that yields a single child would add a level without narrowing the
                    // search, so the flat list is kept.
                    if (dist.mRules.Count == 1)
                        continue;

                    mRules[key] = dist;
                }
            }

            /// <summary>
            /// Builds a child node with the longer key and splits it recursively; the key length
            /// grows at every level, so the recursion ends.
            /// </summary>
            private DistributedList ConverToDistributed(
                int keySize, IList<string> rules,
                IEqualityComparer<string> pathComparer)
            {
                DistributedList dist = new DistributedList(
                    mKeyGenerator, keySize, pathComparer);

                foreach (string rule in rules)
                {
                    dist.AddRule(rule);
                }

                dist.SplitBigValues(pathComparer);

                return dist;
            }

            /// <summary>
            /// Every stored rule is at least mKeySize long, so every stored key has that length and
            /// a shorter path, used whole, finds no bucket and gets null.
            /// </summary>
            private string GetKey(string path)
            {
                if (path.Length < mKeySize)
                    return path;

                return mKeyGenerator.CalculateKey(path, mKeySize);
            }

            private Dictionary<string, IPartialList> mRules;
            private IKeyGenerator mKeyGenerator;

            const int SIZE_TO_SPLIT = 50;
            int mKeySize = -1;
        }

        DistributedList mDistributedRules;
    }
}
