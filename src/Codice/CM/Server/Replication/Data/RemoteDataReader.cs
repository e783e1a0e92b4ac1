/*
 * Fetches revision data from a remote repository through an item handler. When a translator is
 * given, it first maps the revision ids, and it attaches decryptor and encryptor to the returned
 * packet. Each call sets the remote call context before the request and saves it afterwards, even
 * if the request fails.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.CM.Server.Replication.Data
{
    /// <summary>
    /// Implements a data reader to pull and push operations.
    /// A data reader retrieves data from databuses.
    /// </summary>
    /// <remarks>
    /// The remote repository is used to resolve the changeset
    /// of loaded data. Since this object is used both for pull and push
    /// usecases, the remote repository is set according to the current
    /// repository for the operation.
    /// </remarks>
    internal class RemoteDataReader : IReplicationDataReader
    {
        readonly RepId mRemoteRepId;
        readonly RemoteCallContext mRemoteCallContext;
        readonly IDataPacketDecryptor mDecryptor;
        readonly IDataPacketEncryptor mEncryptor;
        readonly IItemHandler mItemHandler;
        readonly IObjectTranslator mObjTranslator;

        internal RemoteDataReader(
            RepId remoteRepId,
            RemoteCallContext remoteCallContext,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            IItemHandler itemHandler,
            IObjectTranslator objTranslator)
        {
            mRemoteRepId = remoteRepId;
            mRemoteCallContext = remoteCallContext;
            mDecryptor = decryptor;
            mEncryptor = encryptor;
            mItemHandler = itemHandler;
            mObjTranslator = objTranslator;
        }

        /// <summary>
        /// Wraps one revision and its segment into one-element collections for the shared overload.
        /// </summary>
        public DataPacket GetObjectData(long revId, ulong segment)
        {
            return GetObjectsData(
                new List<long>(){ revId },
                new ulong[]{ segment });
        }

        /// <summary>
        /// Requests segment 0 for every revision, so revIds [10, 11] gives segments [0, 0].
        /// </summary>
        public DataPacket GetObjectsData(List<long> revIds)
        {
            return GetObjectsData(revIds, ArrayBuilder.BuildArray(revIds.Count, (ulong)0));
        }

        /// <summary>
        /// revIds and segments are matched by position and must have the same length. Every entry
        /// asks for data of type enData.
        /// </summary>
        DataPacket GetObjectsData(
            List<long> revIds,
            ulong[] segments)
        {
            mRemoteCallContext.Set();

            try
            {
                // Translating changes the caller's list in place, so the caller afterwards holds
                // the translated ids.
                if (mObjTranslator != null)
                    TranslateIds(revIds, mObjTranslator);

                LongArray ulInputRevIds =
                    new LongArray(revIds.ToArray());
                ulInputRevIds.InitializeForAgregation();

                ULongArray ulInputSegments =
                    new ULongArray(segments);
                ulInputSegments.InitializeForAgregation();

                EnumDataType[] inputDataTypeArray = ArrayBuilder.BuildArray(
                    revIds.Count, EnumDataType.enData);

                DataPacket dataPacket = mItemHandler.GetObjectsData(
                    mRemoteRepId, ulInputRevIds, inputDataTypeArray, ulInputSegments);

                // A null packet is returned as it is, with no crypto info set.
                if (dataPacket != null)
                    dataPacket.SetCryptoInfo(mDecryptor, mEncryptor);

                return dataPacket;
            }
            finally
            {
                // Runs whether the remote call succeeds or throws.
                mRemoteCallContext.Save();
            }
        }

        static void TranslateIds(
            List<long> revIds,
            IObjectTranslator objTranslator)
        {
            for (int i = 0; i < revIds.Count; i++)
                revIds[i] = objTranslator.Translate(revIds[i]);
        }
    }
}
