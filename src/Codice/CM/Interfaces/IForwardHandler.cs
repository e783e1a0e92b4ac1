/*
 * Declares calls made toward a server: contact it, set its encryption, install a certificate, and
 * drive a replication transaction through commit, rollback, trigger, package import and transfer,
 * status, cancel and finish. Most transaction steps are keyed by a Guid. Apart from the three
 * setup methods, each call is a Try variant that returns a bool, a byte array or a result object.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface IForwardHandler
    {
        void ContactServer(string server);

        void SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password);

        void InstallServerCertificate(PlasticCertInfo cert, bool addToStore);

        bool TryRepCommitTransaction(Guid trId);

        bool TryRepRollbackTransaction(Guid trId);

        ChangesetInfo TryGetChangesetInfo(
            RepId repId,
            long csNumber);

        bool TryExecuteAfterTrigger(Guid trId);

        bool TryImportPackage(
            RepId dstRepId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan);

        /// <summary>
        /// Package data moves by offset: the getter takes an offset and a size, and the sender
        /// takes an offset and the data.
        /// </summary>
        byte[] TryGetBigPackage(Guid tr, long offset, int size);

        bool TrySendBigPackage(Guid tr, long offset, byte[] data);

        bool TryReplicationSetObjectData(
            Guid tr,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists);

        ReplicationStatus TryGetStatus(
            Guid tr,
            ReplicationStatus.RequestSource source);

        bool TryCancel(Guid tr);

        bool TryFinish(Guid tr);
    }
}
