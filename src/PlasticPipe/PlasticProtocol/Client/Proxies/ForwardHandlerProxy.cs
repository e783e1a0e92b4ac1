/*
 * Implements IForwardHandler over the Plastic protocol, using the method ids whose names start
 * with Fwd. Each method packs its arguments into a request message. It sends that message with
 * mInvokeMethod.Invoke to mServer, along with an empty response message, and returns the field of
 * the response, if any. Eight methods answer with a bool in a BoolResponseMessage. The others
 * return a changeset info, a byte array, a replication status or nothing. The server and invoker
 * are set once and shared by every call.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IForwardHandler: each method sends the request that ForwardHandlerStub reads
    /// and returns the field of its reply.
    /// </summary>
    public class ForwardHandlerProxy : IForwardHandler, IPlasticProtocolProxy
    {
        public ForwardHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The server to contact travels as the Str field of a plain StringMessage.
        /// </summary>
        void IForwardHandler.ContactServer(string server)
        {
            StringMessage msg = new StringMessage();
            msg.Str = server;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdContactServer, msg, res);
        }

        /// <summary>
        /// The certificate info and the addToStore flag are sent together in one message.
        /// </summary>
        void IForwardHandler.InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            InstallServerCertificateMessage msg = new InstallServerCertificateMessage();
            msg.CertificateInfo = cert;
            msg.AddToStore = addToStore;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdInstallServerCertificate, msg, res);
        }

        /// <summary>
        /// The server, encryption type and password go into the request as given; the proxy does
        /// not change them.
        /// </summary>
        void IForwardHandler.SetServerEncryption(string server, EnumCompressionType encryption, string password)
        {
            SetServerEncryptionMessage msg = new SetServerEncryptionMessage();
            msg.Server = server;
            msg.Encryption = encryption;
            msg.Password = password;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdSetServerEncryption, msg, res);
        }

        /// <summary>
        /// Commit and rollback send only the transaction Guid and return the bool of the reply.
        /// </summary>
        bool IForwardHandler.TryRepCommitTransaction(Guid trId)
        {
            RepCommitTransactionMessage msg = new RepCommitTransactionMessage();
            msg.TrId = trId;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryRepCommitTransaction, msg, res);
            return res.Response;
        }

        bool IForwardHandler.TryRepRollbackTransaction(Guid trId)
        {
            RepRollbackTransactionMessage msg = new RepRollbackTransactionMessage();
            msg.TrId = trId;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryRepRollbackTransaction, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Returns the changeset info of the reply for the repository and changeset number sent.
        /// </summary>
        ChangesetInfo IForwardHandler.TryGetChangesetInfo(RepId repId, long csNumber)
        {
            GetChangesetInfoByCsetNumberMessage msg = new GetChangesetInfoByCsetNumberMessage();
            msg.RepId = repId;
            msg.CsetNumber = csNumber;
            ChangesetInfoResponseMessage res = new ChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryGetChangesetInfoByNumber, msg, res);
            return res.CsetInfo;
        }

        /// <summary>
        /// The transaction Guid goes in the message's GUID field.
        /// </summary>
        bool IForwardHandler.TryExecuteAfterTrigger(Guid trId)
        {
            ExecuteAfterTriggerMessage msg = new ExecuteAfterTriggerMessage();
            msg.GUID = trId;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryExecuteAfterTrigger, msg, res);
            return res.Response;
        }

        /// <summary>
        /// The destination repository, the SEID translation mode and table, and the timespan all
        /// travel in one ImportPackageMessage.
        /// </summary>
        bool IForwardHandler.TryImportPackage(RepId dstRepId, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable, long timespan)
        {
            ImportPackageMessage msg = new ImportPackageMessage();
            msg.DstRepId = dstRepId;
            msg.TranslationMode = translationMode;
            msg.TranslationTable = translationTable;
            msg.Timespan = timespan;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryImportPackage, msg, res);
            return res.Response;
        }

        /// <summary>
        /// A big package moves in pieces: this call sends the transfer Guid with an offset and a
        /// size, and returns the byte array of the reply.
        /// </summary>
        byte[] IForwardHandler.TryGetBigPackage(Guid tr, long offset, int size)
        {
            GetPackageMessage msg = new GetPackageMessage();
            msg.Guid = tr;
            msg.Offset = offset;
            msg.Size = size;
            ByteArrayMessage res = new ByteArrayMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryGetBigPackage, msg, res);
            return res.ByteArray;
        }

        /// <summary>
        /// The sending counterpart passes a piece of data and its offset for the transfer named by
        /// the Guid.
        /// </summary>
        bool IForwardHandler.TrySendBigPackage(Guid tr, long offset, byte[] data)
        {
            SendPackageMessage msg = new SendPackageMessage();
            msg.Guid = tr;
            msg.Offset = offset;
            msg.Data = data;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTrySendBigPackage, msg, res);
            return res.Response;
        }

        /// <summary>
        /// bCheckDataExists is sent as the CheckDataExists field.
        /// </summary>
        bool IForwardHandler.TryReplicationSetObjectData(Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            ReplicationSetObjectDataMessage msg = new ReplicationSetObjectDataMessage();
            msg.Guid = tr;
            msg.RepId = repId;
            msg.Data = data;
            msg.CheckDataExists = bCheckDataExists;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryReplicationSetObjectData, msg, res);
            return res.Response;
        }

        /// <summary>
        /// The request source is sent with the Guid, and the ReplicationStatus of the reply is
        /// returned.
        /// </summary>
        ReplicationStatus IForwardHandler.TryGetStatus(Guid tr, ReplicationStatus.RequestSource source)
        {
            GetStatusMessage msg = new GetStatusMessage();
            msg.Guid = tr;
            msg.Source = source;
            ReplicationStatusResponseMessage res = new ReplicationStatusResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryGetStatus, msg, res);
            return res.ReplicationStatus;
        }

        /// <summary>
        /// TryCancel and TryFinish send the same kind of GuidMessage; only the method id tells them
        /// apart.
        /// </summary>
        bool IForwardHandler.TryCancel(Guid tr)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = tr;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryCancel, msg, res);
            return res.Response;
        }

        bool IForwardHandler.TryFinish(Guid tr)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = tr;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FwdTryFinish, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Hands out the invoker that every call of this proxy uses.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
