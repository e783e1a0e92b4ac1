/*
 * Sends a data packet to the replication handler of a remote repository, under one transaction id.
 * The remote call context is set before the send and saved afterwards.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication.Data
{
    /// <summary>
    /// Implements a data writer to push operation.
    /// A data writer pushes data to a remote databus.
    /// </summary>
    internal class RemoteDataWriter : IReplicationDataWriter
    {
        RepId mRemoteRepId;
        System.Guid mTrId;
        RemoteCallContext mRemoteCallContext;
        IReplicationHandler mReplicationHandler;

        internal RemoteDataWriter(
            RepId remoteRepId,
            System.Guid trId,
            RemoteCallContext remoteCallContext,
            IReplicationHandler replicationHandler)
        {
            mRemoteRepId = remoteRepId;
            mTrId = trId;
            mRemoteCallContext = remoteCallContext;
            mReplicationHandler = replicationHandler;
        }

        /// <summary>
        /// A null packet returns at once, without setting or saving the call context.
        /// </summary>
        public void WriteObjectsData(DataPacket packet)
        {
            if (packet == null)
                return;

            mRemoteCallContext.Set();

            try
            {
                // The packet is made ready to serialize before the handler sends it.
                packet.EnableSerialize();

                mReplicationHandler.ReplicationSetObjectData(
                    mTrId, mRemoteRepId, packet, false);
            }
            finally
            {
                // Runs whether the remote call succeeds or throws.
                mRemoteCallContext.Save();
            }
        }
    }
}
