/*
 * Exposes an IForwardHandler through the stub interface for the Fwd calls. These cover contacting
 * a server, installing its certificate and setting its encryption, replication commit and
 * rollback, changeset lookup, after-trigger execution, package import and chunked package
 * transfer, object data upload, and status, cancel and finish by GUID. Each method reads its
 * request message, calls Notify, calls the handler and returns a response. Most calls return the
 * handler's bool in a BoolResponseMessage, while the three setup calls return a VoidMessage.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class ForwardHandlerStub : IStub
    {
        internal ForwardHandlerStub(IForwardHandler handler)
        {
            // The handler is not null-checked; both fields are readonly, so they stay fixed after
            // construction.
            mForwardHandler = handler;

            mMethodRange = new MethodRange();
            // The bounds equal the first and last cases of the switch below, and Handles uses only
            // these two bounds.
            mMethodRange.Begin = PlasticMethods.FwdContactServer;
            mMethodRange.End = PlasticMethods.FwdTryFinish;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Each case calls the handler method of the same name. FwdTryGetChangesetInfoByNumber
            // is the only case whose code name and method name differ.
            switch (method)
            {
                case PlasticMethods.FwdContactServer:
                    return ContactServer(reader, finished);
                case PlasticMethods.FwdInstallServerCertificate:
                    return InstallServerCertificate(reader, finished);
                case PlasticMethods.FwdSetServerEncryption:
                    return SetServerEncryption(reader, finished);
                case PlasticMethods.FwdTryRepCommitTransaction:
                    return TryRepCommitTransaction(reader, finished);
                case PlasticMethods.FwdTryRepRollbackTransaction:
                    return TryRepRollbackTransaction(reader, finished);
                case PlasticMethods.FwdTryGetChangesetInfoByNumber:
                    return TryGetChangesetInfoByCsetNumber(reader, finished);
                case PlasticMethods.FwdTryExecuteAfterTrigger:
                    return TryExecuteAfterTrigger(reader, finished);
                case PlasticMethods.FwdTryImportPackage:
                    return TryImportPackage(reader, finished);
                case PlasticMethods.FwdTryGetBigPackage:
                    return TryGetBigPackage(reader, finished);
                case PlasticMethods.FwdTrySendBigPackage:
                    return TrySendBigPackage(reader, finished);
                case PlasticMethods.FwdTryReplicationSetObjectData:
                    return TryReplicationSetObjectData(reader, finished);
                case PlasticMethods.FwdTryGetStatus:
                    return TryGetStatus(reader, finished);
                case PlasticMethods.FwdTryCancel:
                    return TryCancel(reader, finished);
                case PlasticMethods.FwdTryFinish:
                    return TryFinish(reader, finished);
            }
            // A code with no case yields null, with nothing read and Notify not called.
            return null;
        }

        INetworkMessage ContactServer(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // The request is a plain StringMessage, and its string is passed to the handler
            // unchanged.
            StringMessage msg = new StringMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mForwardHandler.ContactServer(msg.Str);

            VoidMessage result = new VoidMessage();
            return result;
        }

        INetworkMessage InstallServerCertificate(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            var msg = new InstallServerCertificateMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The certificate info and the AddToStore flag are passed through as read; only an
            // empty VoidMessage goes back.
            mForwardHandler.InstallServerCertificate(msg.CertificateInfo, msg.AddToStore);

            return new VoidMessage();
        }

        INetworkMessage SetServerEncryption(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            var msg = new SetServerEncryptionMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The server, encryption and password are forwarded exactly as they were deserialized.
            mForwardHandler.SetServerEncryption(
                msg.Server, msg.Encryption, msg.Password);

            return new VoidMessage();
        }

        INetworkMessage TryRepCommitTransaction(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            RepCommitTransactionMessage msg = new RepCommitTransactionMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage result = new BoolResponseMessage();
            // Commit and rollback both take only the transaction id, and each reports the
            // handler's bool.
            result.Response = mForwardHandler.TryRepCommitTransaction(msg.TrId);

            return result;
        }

        INetworkMessage TryRepRollbackTransaction(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            RepRollbackTransactionMessage msg = new RepRollbackTransactionMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage result = new BoolResponseMessage();
            result.Response = mForwardHandler.TryRepRollbackTransaction(msg.TrId);

            return result;
        }

        INetworkMessage TryGetChangesetInfoByCsetNumber(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetChangesetInfoByCsetNumberMessage msg = new GetChangesetInfoByCsetNumberMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Looks a changeset up by its number within the repository given by RepId, not by an
            // id.
            ChangesetInfo info = mForwardHandler.TryGetChangesetInfo(
                msg.RepId, msg.CsetNumber);

            ChangesetInfoResponseMessage result = new ChangesetInfoResponseMessage();
            result.CsetInfo = info;
            return result;
        }

        INetworkMessage TryExecuteAfterTrigger(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ExecuteAfterTriggerMessage msg = new ExecuteAfterTriggerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage result = new BoolResponseMessage();
            result.Response = mForwardHandler.TryExecuteAfterTrigger(msg.GUID);

            return result;
        }

        INetworkMessage TryImportPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ImportPackageMessage msg = new ImportPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage result = new BoolResponseMessage();
            // Passes the destination repository, translation mode and table, and timespan to the
            // handler in one call.
            result.Response = mForwardHandler.TryImportPackage(
                msg.DstRepId, msg.TranslationMode, msg.TranslationTable, msg.Timespan);

            return result;
        }

        INetworkMessage TryGetBigPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetPackageMessage msg = new GetPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Passes Guid, Offset and Size to the handler and returns the bytes it gives back
            // unchanged in a ByteArrayMessage.
            byte[] result = mForwardHandler.TryGetBigPackage(
                msg.Guid, msg.Offset, msg.Size);

            ByteArrayMessage message = new ByteArrayMessage();
            message.ByteArray = result;
            return message;
        }

        INetworkMessage TrySendBigPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SendPackageMessage msg = new SendPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage result = new BoolResponseMessage();
            // The upload counterpart of TryGetBigPackage: Data is passed with Guid and Offset, and
            // the handler's bool is returned.
            result.Response = mForwardHandler.TrySendBigPackage(
                msg.Guid, msg.Offset, msg.Data);

            return result;
        }

        INetworkMessage TryReplicationSetObjectData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ReplicationSetObjectDataMessage msg = new ReplicationSetObjectDataMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The try begins after deserialization, so the buffer in msg.Data is released whether
            // the handler returns or throws. The bool is already stored in the response before the
            // finally block runs. If Deserialize itself throws, this release never happens. Data
            // is null-checked because the message may carry no data.
            try
            {
                BoolResponseMessage result = new BoolResponseMessage();
                result.Response = mForwardHandler.TryReplicationSetObjectData(
                    msg.Guid, msg.RepId, msg.Data, msg.CheckDataExists);

                return result;
            }
            finally
            {
                if (msg.Data != null)
                    msg.Data.ReleaseBuffer();
            }
        }

        INetworkMessage TryGetStatus(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetStatusMessage msg = new GetStatusMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Returns the replication status for Guid as seen from Source, in its own response
            // type.
            ReplicationStatus replStatus = mForwardHandler.TryGetStatus(
                msg.Guid, msg.Source);

            ReplicationStatusResponseMessage result = new ReplicationStatusResponseMessage();
            result.ReplicationStatus = replStatus;
            return result;
        }

        INetworkMessage TryCancel(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Cancel and finish read the same GuidMessage and differ only in which handler method
            // they call.
            GuidMessage msg = new GuidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage result = new BoolResponseMessage();
            result.Response = mForwardHandler.TryCancel(msg.Guid);

            return result;
        }

        INetworkMessage TryFinish(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GuidMessage msg = new GuidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BoolResponseMessage result = new BoolResponseMessage();
            result.Response = mForwardHandler.TryFinish(msg.Guid);

            return result;
        }

        /// <summary>
        /// The handler is set once in the constructor and is shared by all requests to this stub.
        /// </summary>
        readonly IForwardHandler mForwardHandler;
        readonly MethodRange mMethodRange;
    }
}
