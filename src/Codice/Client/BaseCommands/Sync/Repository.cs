/*
 * Wraps a repository URL and identifies the repository by that URL without its protocol prefix.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public class Repository
    {
        public string Name { get { return mName; } }
        public string Url { get { return mUrl; } }

        public Repository(string url)
        {
            mUrl = url;
            mName = GetUrlWithoutProtocol(url);
        }

        /// <summary>
        /// Equality and the hash code use only the name without the protocol, so two URLs that
        /// differ only before "://" are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Repository other = obj as Repository;

            if (other == null)
                return false;

            return this.mName.Equals(other.mName);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        /// <summary>
        /// Cuts everything up to and including the first "://". A URL without it is kept whole.
        /// </summary>
        string GetUrlWithoutProtocol(string url)
        {
            int index = url.IndexOf(PROTOCOL_SEPARATOR);

            if (index == -1)
                return url;

            return url.Substring(index + PROTOCOL_SEPARATOR.Length);
        }

        const string PROTOCOL_SEPARATOR = "://";

        string mUrl;
        string mName;
    }
}
