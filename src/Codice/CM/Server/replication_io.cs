/*
 * Plain data holders with settable non-generic IList properties. MergeCandidatesData groups
 * candidate, ancestor and child lists. MergeConnectionsData groups changesets, links, cherry-pick
 * links and subtractive cherry-pick links. Neither class creates its lists, so each property is
 * null until assigned, and each setter stores the caller's list reference as given.
 */
using System.Collections;

namespace Codice.CM.Server
{
    public class MergeCandidatesData
    {
        public IList Candidates
        {
            get { return mCandidates; }
            set { mCandidates = value; }
        }

        public IList Ancestors
        {
            get { return mAncestors; }
            set { mAncestors = value; }
        }

        public IList Children
        {
            get { return mChildren; }
            set { mChildren = value; }
        }

        IList mCandidates;
        IList mAncestors;
        IList mChildren;
    }

    public class MergeConnectionsData
    {
        public IList Changesets
        {
            get { return mChangesets; }
            set { mChangesets = value; }
        }

        public IList Links
        {
            get { return mLinks; }
            set { mLinks = value; }
        }

        public IList CherryPickLinks
        {
            get { return mCherryPickLinks; }
            set { mCherryPickLinks = value; }
        }

        public IList CherryPickSubtractiveLinks
        {
            get { return mCherryPickSubtractiveLinks; }
            set { mCherryPickSubtractiveLinks = value; }
        }

        IList mCherryPickLinks;
        IList mCherryPickSubtractiveLinks;
        IList mChangesets;
        IList mLinks;
    }
}
