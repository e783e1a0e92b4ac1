/*
 * Carries the call context, organization, credentials and transaction of the thread that creates
 * it over to worker threads. The fields are read when the object is constructed, so it must be
 * built on the originating thread. Each worker calls InitThread first and CleanThread when done.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.GitRepo.Data
{
    internal class ThreadInitializer
    {
        internal void InitThread()
        {
            CmCallContext.Current.SetClonedCallContext(
                mCurrentCallContext,
                mCurrentOrganization,
                mCurrentCredentials);

            TransactionManager.Get().SaveCurrentTransaction(
                CmCallContext.Current.GetCurrentTransaction());

            Log4NetThreadContext.Init();
        }

        internal void CleanThread()
        {
            TransactionManager.Get().CleanUpTransactedDataForInternalThread();

            Log4NetThreadContext.Clean();
            CmCallContext.Current.Clean();
        }

        CmCallContext mCurrentCallContext = CmCallContext.Current.Get();
        string mCurrentOrganization = CmCallContext.Current.GetOrganization();
        Credentials mCurrentCredentials = CmCallContext.Current.GetCredentials();
    }
}
