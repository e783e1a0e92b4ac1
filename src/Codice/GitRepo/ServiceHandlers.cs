/*
 * Holds the server-side handlers supplied at startup. Init stores the repository, marker and item
 * handlers for the getters used by the git code and registers all six handlers with the shared
 * CmConnection. The getters return whatever Init stored, so they give null until Init has run.
 */
using Codice.CM.Interfaces;
using Codice.Client.Common;


namespace Codice.GitRepo
{
    public static class ServiceHandlers
    {
        public static void Init (
            IRepositoryHandler repHandler,
            IBranchHandler brHandler,
            IMarkerHandler mkHandler,
            IItemHandler itemHandler,
            ISecurityHandler secHandler,
            IInfoHandler infoHandler)
        {
            mRepositoryHandler = repHandler;
            mMarkerHandler = mkHandler;
            mItemHandler = itemHandler;

            // The branch, security and info handlers are kept only through these registrations,
            // not in fields here.
            Client.Common.CmConnection.Get().RegisterExternalHandler(
                typeof(Codice.CM.Interfaces.IRepositoryHandler), repHandler);

            Client.Common.CmConnection.Get().RegisterExternalHandler(
                typeof(Codice.CM.Interfaces.IBranchHandler), brHandler);

            Client.Common.CmConnection.Get().RegisterExternalHandler(
                typeof(Codice.CM.Interfaces.IMarkerHandler), mkHandler);

            Client.Common.CmConnection.Get().RegisterExternalHandler(
                typeof(Codice.CM.Interfaces.IItemHandler), itemHandler);

            Client.Common.CmConnection.Get().RegisterExternalHandler(
                typeof(Codice.CM.Interfaces.ISecurityHandler), secHandler);

            Client.Common.CmConnection.Get().RegisterExternalHandler(
                typeof(Codice.CM.Interfaces.IInfoHandler), infoHandler);
        }

        internal static IRepositoryHandler GetRepositoryHandler()
        {
            return mRepositoryHandler;
        }

        internal static IMarkerHandler GetMarkerHandler()
        {
            return mMarkerHandler;
        }
        
        internal static IItemHandler GetItemHandler()
        {
            return mItemHandler;
        }

        static IRepositoryHandler mRepositoryHandler;
        static IMarkerHandler mMarkerHandler;
        static IItemHandler mItemHandler;
    }
}
