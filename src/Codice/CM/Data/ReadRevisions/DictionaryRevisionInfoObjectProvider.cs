using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.ReadRevisions
{
    /// <summary>
    /// Implements a dictionary to store revisions previously loaded from DB
    /// </summary>
    /// <remarks>
    /// Note that mTmpRevisionInfo is being used any time an object is not found
    /// Threading: This class is not thread safe
    /// </remarks>
    internal class DictionaryRevisionInfoObjectProvider :
        ObjectManager.IRevisionObjectProvider
    {
        /// <summary>
        /// Wraps a map of revisions keyed by object id so each row read from the database is
        /// written into the RevisionInfo already waiting for it.
        /// </summary>
        public DictionaryRevisionInfoObjectProvider(
            Dictionary<long, RevisionInfo> revs)
        {
            mRevs = revs;
            mTmpRevisionInfo = new RevisionInfo();
        }

        public RevisionInfo GetRevisionInfo(long iobjid)
        {
            if (mRevs.ContainsKey(iobjid))
                return mRevs[iobjid];

            // Ids missing from the map all go to one shared scratch object, so rows for them are
            // parsed but never kept.
            return mTmpRevisionInfo;
        }

        public Dictionary<long, RevisionInfo> mRevs;
        public RevisionInfo mTmpRevisionInfo = new RevisionInfo();
    }
}
