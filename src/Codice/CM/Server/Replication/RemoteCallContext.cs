/*
 * Keeps a call context, credentials and organization for work done on behalf of the remote side,
 * and installs them on the current call context before that work runs. The first Set creates the
 * stored context lazily. Save captures the current context back, so later Set calls resume it.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    public class RemoteCallContext
    {
        internal RemoteCallContext(string organization, Credentials credentials)
        {
            mRemoteOrganization = organization;
            mRemoteCredentials = credentials;
        }

        /// <summary>
        /// The context is installed first because the transaction is set on whichever context is
        /// current.
        /// </summary>
        internal void Set(Guid trId)
        {
            Set();

            CmCallContext.Current.SetCurrentTransaction(trId);
        }

        internal void Set()
        {
            lock (mSyncLock)
            {
                if (mRemoteCallContext == null)
                {
                    mRemoteCallContext = CmCallContext.Create();
                }

                CmCallContext.Current.Set(mRemoteCallContext);
            }

            // Credentials and organization are applied after the stored context is installed, so
            // they override whatever that context carried.
            CmCallContext.Current.ForceSetCredentials(mRemoteCredentials);
            CmCallContext.Current.SetOrganization(mRemoteOrganization);
        }

        internal void ClearTransaction()
        {
            Set();

            CmCallContext.Current.CleanCurrentTransaction();
        }

        internal void Save()
        {
            lock (mSyncLock)
            {
                mRemoteCallContext = CmCallContext.Current.Get();

                // When the current password differs, only the User is replaced, because the
                // credentials field itself is readonly.
                if (mRemoteCredentials.User.Password != CmCallContext.Current.GetCredentials().User.Password)
                {
                    mRemoteCredentials.User = CmCallContext.Current.GetCredentials().User;
                }
            }
        }

        CmCallContext mRemoteCallContext;

        readonly Credentials mRemoteCredentials;
        readonly string mRemoteOrganization;

        object mSyncLock = new object();
    }
}
