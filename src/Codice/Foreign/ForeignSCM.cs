/*
 * Abstract base that keeps the head revision number, server URI and base path for a connection to
 * another system.
 */
namespace Codice.Foreign
{
    public abstract class ForeignSCM
    {
        public ForeignSCM(int foreignHead, string serverUri, string basePath)
        {
            mForeignHead = foreignHead;
            mServerUri = serverUri;
            mBasePath = basePath;
        }

        public static readonly int InvalidRevision = -1;

        protected string mServerUri;
        protected string mBasePath;

        /// <summary>
        /// The initializer runs before the constructor body, which always overwrites it with the
        /// head passed in.
        /// </summary>
        protected int mForeignHead = InvalidRevision;
    }
}
