/*
 * Answers revision and merge-source lookups from two in-memory maps passed in at construction. An
 * unknown id makes a lookup return null rather than throw.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Annotate;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    internal class RevisionAncestorsDataProvider :
        RevisionAncestorsCalculator.IDataProvider
    {
        internal int NumRevisions
        {
            get { return mRevs.Count; }
        }

        internal RevisionAncestorsDataProvider(
            Dictionary<long, RevisionInfo> revs, Dictionary<long, List<long>> mergeSources)
        {
            // Null maps become empty ones, so NumRevisions and the lookups still work on a
            // provider built from nothing.
            mRevs = revs ?? new Dictionary<long, RevisionInfo>();
            mMergeSources = mergeSources ?? new Dictionary<long, List<long>>();
        }

        public RevisionInfo GetRevision(long revId)
        {
            // An id of -1 gets null without a map lookup.
            if (revId == -1)
                return null;

            RevisionInfo revInfo;

            if (!mRevs.TryGetValue(revId, out revInfo))
                return null;

            return revInfo;
        }

        public List<long> GetMergeSources(long revId)
        {
            if (revId == -1)
                return null;

            List<long> mergeSources;
            // Null rather than an empty list signals no entry; RevisionAncestorsCalculator checks
            // for it.
            if (!mMergeSources.TryGetValue(revId, out mergeSources))
                return null;

            return mergeSources;
        }

        Dictionary<long, RevisionInfo> mRevs = new Dictionary<long, RevisionInfo>();
        Dictionary<long, List<long>> mMergeSources = new Dictionary<long, List<long>>();
    }
}
