/*
 * Reports cloud transfer sizes for a remote repository to the info handler. The call runs under
 * the remote call context, and the caller's previous context is restored afterwards.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication.Data
{
    internal class NotifyCloudUsage
    {
        internal NotifyCloudUsage(
            RepositoryInfo remoteRepInfo,
            RemoteCallContext remoteCallContext,
            IInfoHandler infoHandler)
        {
            mRemoteRepInfo = remoteRepInfo;
            mRemoteCallContext = remoteCallContext;
            mInfoHandler = infoHandler;
        }

        internal void Notify(ulong dataSize, ulong transferredSize, TransferType type)
        {
            // When both sizes are zero the call is skipped, so callers may invoke it without
            // checking.
            if (dataSize == 0 && transferredSize == 0)
                return;

            CmCallContext prevCallContext = CmCallContext.Current.Get();

            // The current context was saved just above, and finally restores it on every path.
            mRemoteCallContext.Set();
            try
            {
                mInfoHandler.NotifyCloudTransferredSize(
                    mRemoteRepInfo.Id, dataSize, transferredSize, type);
                return;
            }
            catch (Exception e)
            {
                // The failure is logged and not rethrown, so a failed usage notification does not
                // abort the transfer that triggered it.
                LogManager.GetLogger("Replication").InfoFormat(
                    "Azure usage notification failed. Rep:{0}@{1}. Error: {2}",
                    mRemoteRepInfo.Id, mRemoteRepInfo.Server, e.Message);
            }
            finally
            {
                CmCallContext.Current.Set(prevCallContext);
            }
        }

        readonly RepositoryInfo mRemoteRepInfo;
        readonly RemoteCallContext mRemoteCallContext;
        readonly IInfoHandler mInfoHandler;
    }
}
