// Stands in for Novell.Directory.Ldap.ILdapSearchResults (Novell LDAP client API, not served by any
// registry), over a System.DirectoryServices.Protocols search response.
using System.Collections.Generic;

using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public interface ILdapSearchResults
    {
        /// <summary>
        /// Entries and referrals not read yet.
        /// </summary>
        int Count { get; }

        bool HasMore();

        LdapEntry Next();
    }

    /// <summary>
    /// Gives the entries of a response in order, then throws an LdapReferralException for each
    /// referral, then the error that ended the search, if any.
    /// </summary>
    class LdapSearchResults : ILdapSearchResults
    {
        internal LdapSearchResults(Protocols.SearchResponse response, LdapException error)
        {
            if (response != null)
            {
                foreach (Protocols.SearchResultEntry entry in response.Entries)
                    mEntries.Enqueue(new LdapEntry(entry));

                foreach (Protocols.SearchResultReference reference in response.References)
                    mReferrals.Enqueue(reference);
            }

            mError = error;
        }

        public int Count { get { return mEntries.Count + mReferrals.Count; } }

        public bool HasMore()
        {
            return Count > 0 || mError != null;
        }

        public LdapEntry Next()
        {
            if (mEntries.Count > 0)
                return mEntries.Dequeue();

            if (mReferrals.Count > 0)
            {
                Protocols.SearchResultReference reference = mReferrals.Dequeue();
                throw new LdapReferralException(
                    "Search result reference: " + string.Join<System.Uri>(" ", reference.Reference));
            }

            if (mError != null)
            {
                LdapException error = mError;
                mError = null;
                throw error;
            }

            throw new LdapException("No more search results", LdapException.NO_RESULTS_RETURNED, null);
        }

        readonly Queue<LdapEntry> mEntries = new Queue<LdapEntry>();
        readonly Queue<Protocols.SearchResultReference> mReferrals =
            new Queue<Protocols.SearchResultReference>();
        LdapException mError;
    }
}
