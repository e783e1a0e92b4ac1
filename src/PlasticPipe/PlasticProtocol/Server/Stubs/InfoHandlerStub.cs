/*
 * Dispatches one family of server requests (cloud storage, tube connection, license, benchmark and
 * admin commands) to an IInfoHandler and wraps each result in a response message. The host asks
 * Handles whether this stub owns a method, then calls ProcessMessage, which switches to one
 * private method per request type. Each private method deserializes its request from the reader,
 * calls finished.Notify(), calls the handler, and returns the result or a VoidMessage
 * acknowledgement. The only state is the handler and the method range, both set in the
 * constructor.
 */
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Stateless per request: the same instance serves every call, and no request data is kept
    /// between calls.
    /// </summary>
    class InfoHandlerStub : IStub
    {
        internal InfoHandlerStub(IInfoHandler handler)
        {
            mInfoHandler = handler;
            // Handles uses these two enum values as the bounds of the span it treats as owned.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetServerInstanceId;
            mMethodRange.End = PlasticMethods.NotifyCloudTransferredSize;
        }

        public bool Handles(PlasticMethods method)
        {
            // GetCloudStorageSasConfiguration and ExecuteAdminCommand are accepted by explicit
            // comparison, whether or not the range also covers them.
            return mMethodRange.Contains(method) ||
                   method == PlasticMethods.GetCloudStorageSasConfiguration ||
                   method == PlasticMethods.ExecuteAdminCommand;
        }

        /// <summary>
        /// Returns the response for one request, or null for any method that has no case in the
        /// switch, even if Handles reported it as owned. Exceptions from deserialization or from
        /// the handler are not caught here and propagate to the caller.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            Codice.CM.Common.Serialization.PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.ConnectToPlasticTube:
                    return ConnectToPlasticTube(reader, finished);
                case PlasticMethods.DisconnectFromPlasticTube:
                    return DisconnectFromPlasticTube(reader, finished);
                case PlasticMethods.GetCloudRoleUrl:
                    return GetCloudRoleUrl(reader, finished);
                case PlasticMethods.GetCloudStorageConfiguration:
                    return GetCloudStorageConfiguration(reader, finished);
                case PlasticMethods.GetCloudStorageSasConfiguration:
                    return GetCloudStorageSasConfiguration(reader, finished);
                case PlasticMethods.GetLiceseData:
                    return GetLicenseData(reader, finished);
                case PlasticMethods.GetServerInstanceId:
                    return GetServerInstanceId(reader, finished);
                case PlasticMethods.GetTubeConfiguration:
                    return GetTubeConfiguration(reader, finished);
                case PlasticMethods.GetTubeUser:
                    return GetTubeUser(reader, finished);
                case PlasticMethods.GetUtcTimestamp:
                    return GetUtcTimestamp(reader, finished);
                case PlasticMethods.InstallServerCertificate:
                    return InstallServerCertificate(reader, finished);
                case PlasticMethods.IsConnectedToPlasticTube:
                    return IsConnectedToPlasticTube(reader, finished);
                case PlasticMethods.NetworkBenchmarckUpload:
                    return NetworkBenchmarkUpload(reader, finished);
                case PlasticMethods.NetworkBenchmarkDownload:
                    return NetworkBenchmarkDownload(reader, finished);
                case PlasticMethods.SetServerEncryption:
                    return SetServerEncryption(reader, finished);
                case PlasticMethods.SetTubeConfiguration:
                    return SetTubeConfiguration(reader, finished);
                case PlasticMethods.UpdateLicense:
                    return UpdateLicense(reader, finished);
                case PlasticMethods.NotifyCloudTransferredSize:
                    return NotifyCloudTransferredSize (reader, finished);
                case PlasticMethods.ExecuteAdminCommand:
                    return ExecuteAdminCommand (reader, finished);
                default:
                    return null;
            }
        }

        INetworkMessage ConnectToPlasticTube(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request has no arguments, but it is still read through VoidMessage so that every
            // handler consumes its request the same way before notifying.
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            // Signals that reading the request is done before the handler runs, so the handler
            // call happens after the reader is no longer used.
            finished.Notify();

            mInfoHandler.ConnectToPlasticTube();

            // A fresh VoidMessage serves as the acknowledgement that the call completed without an
            // exception.
            return new VoidMessage();
        }

        INetworkMessage DisconnectFromPlasticTube(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mInfoHandler.DisconnectFromPlasticTube();

            return new VoidMessage();
        }

        INetworkMessage GetCloudRoleUrl(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The handler's string is sent back as is inside a StringMessage; GetTubeUser and
            // ExecuteAdminCommand reply the same way.
            string str = mInfoHandler.GetCloudRoleUrl();

            StringMessage res = new StringMessage();
            res.Str = str;
            return res;
        }

        INetworkMessage GetCloudStorageConfiguration(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetCloudStorageConfigurationMessage msg = new GetCloudStorageConfigurationMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The repository id read from the request selects whose configuration is returned.
            Codice.CM.Common.CloudStorageConfiguration config =
                mInfoHandler.GetCloudStorageConfiguration(msg.RepId);

            CloudStorageConfigurationResponseMessage res = new CloudStorageConfigurationResponseMessage();
            res.CloudConfiguration = config;
            return res;
        }

        INetworkMessage GetCloudStorageSasConfiguration(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetCloudStorageSasConfigurationMessage msg = new GetCloudStorageSasConfigurationMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Like GetCloudStorageConfiguration, but the request also carries an access mode that
            // is forwarded along with the repository id.
            Codice.CM.Common.CloudStorageSasConfiguration config =
                mInfoHandler.GetCloudStorageSasConfiguration(msg.RepId, msg.AccessMode);

            CloudStorageSasConfigurationResponseMessage res = new CloudStorageSasConfigurationResponseMessage();
            res.CloudConfiguration = config;
            return res;
        }

        INetworkMessage GetLicenseData(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The license data object goes back unchanged inside LicenseDataResponseMessage.
            Codice.CM.Common.LicenseData res = mInfoHandler.GetLicenseData();

            LicenseDataResponseMessage dataRes = new LicenseDataResponseMessage();
            dataRes.LicenseData = res;
            return dataRes;
        }

        INetworkMessage GetServerInstanceId(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The instance id is handled as an object here and is placed in the response without
            // any conversion.
            object str = mInfoHandler.GetServerInstanceId();

            ServerInstanceIdResponseMessage res = new ServerInstanceIdResponseMessage();
            res.InstanceId = str;
            return res;
        }

        INetworkMessage GetTubeConfiguration(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.PlasticTubeConfiguration config =
                mInfoHandler.GetTubeConfiguration();

            PlasticTubeConfigurationResponseMessage res = new PlasticTubeConfigurationResponseMessage();
            res.TubeConfiguration = config;
            return res;
        }


        INetworkMessage GetTubeUser(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            string str = mInfoHandler.GetTubeUser();

            StringMessage res = new StringMessage();
            res.Str = str;
            return res;
        }

        INetworkMessage GetUtcTimestamp(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The handler's long value is passed through unchanged in an Int64ResponseMessage.
            long res = mInfoHandler.GetUtcTimestamp();

            Int64ResponseMessage int64Res = new Int64ResponseMessage();
            int64Res.Response = res;
            return int64Res;
        }

        INetworkMessage InstallServerCertificate(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            InstallServerCertificateMessage msg = new InstallServerCertificateMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Both request fields, the certificate info and the add-to-store flag, are forwarded
            // in the order they were read.
            mInfoHandler.InstallServerCertificate(
                msg.CertificateInfo, msg.AddToStore);

            return new VoidMessage();
        }

        INetworkMessage IsConnectedToPlasticTube(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The handler's bool is returned in a BoolResponseMessage.
            bool res = mInfoHandler.IsConnectedToPlasticTube();

            BoolResponseMessage resMsg = new BoolResponseMessage();
            resMsg.Response = res;
            return resMsg;
        }

        INetworkMessage NetworkBenchmarkDownload(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request carries a single Int32 that is handed to the handler as its only
            // argument.
            Int32Message msg = new Int32Message();
            msg.Deserialize(reader);

            finished.Notify();

            Codice.CM.Common.Serialization.DataPacket dataPacket =
                mInfoHandler.NetworkBenchmarkDownload(msg.Int32);

            // The packet the handler produced is returned inside the response, and this method
            // does not release its buffer, unlike the upload path.
            DataPacketMessage res = new DataPacketMessage();
            res.DataPacket = dataPacket;
            return res;
        }


        INetworkMessage NetworkBenchmarkUpload(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The message is created outside the try so that the finally block can inspect its
            // packet even when Deserialize throws.
            DataPacketMessage msg = new DataPacketMessage();
            try
            {
                msg.Deserialize(reader);

                // Notify sits inside the try, so if Deserialize throws, the caller is never
                // notified, but the finally still runs.
                finished.Notify();

                mInfoHandler.NetworkBenchmarkUpload(msg.DataPacket);

                // The VoidMessage holds no reference to the packet, so releasing the buffer in the
                // finally block does not affect the response.
                return new VoidMessage();
            }
            finally
            {
                // The null check covers the case where Deserialize failed before a packet was
                // assigned. Otherwise the buffer is released on both success and handler failure.
                if (msg.DataPacket != null)
                    msg.DataPacket.ReleaseBuffer();
            }
        }

        INetworkMessage SetServerEncryption(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetServerEncryptionMessage msg = new SetServerEncryptionMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Server, encryption and password are forwarded exactly as read, and the handler's
            // outcome is reported only as a void acknowledgement.
            mInfoHandler.SetServerEncryption(
                msg.Server, msg.Encryption, msg.Password);

            return new VoidMessage();
        }

        INetworkMessage SetTubeConfiguration(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetTubeConfigurationMessage msg = new SetTubeConfigurationMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The whole tube configuration object from the request is passed to the handler in one
            // call.
            mInfoHandler.SetTubeConfiguration(msg.TubeConfiguration);
            return new VoidMessage();
        }

        INetworkMessage UpdateLicense(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateLicenseMessage msg = new UpdateLicenseMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The license data is passed through as read, and success is reported only by the
            // absence of an exception.
            mInfoHandler.UpdateLicense(msg.LicenseData);

            return new VoidMessage();
        }

        INetworkMessage NotifyCloudTransferredSize (Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            NotifyCloudTransferredSizeMessage msg = new NotifyCloudTransferredSizeMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Four request fields are forwarded in read order: repository id, data size in bytes,
            // transferred size and type.
            mInfoHandler.NotifyCloudTransferredSize(
                msg.RepId, msg.DataSizeInBytes, msg.TransferredSize, msg.Type);

            return new VoidMessage();
        }

        INetworkMessage ExecuteAdminCommand (Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // StringMessage is used in both directions here: the command text arrives in one and
            // the reply text goes back in another.
            StringMessage msg = new StringMessage();
            msg.Deserialize(reader);

            finished.Notify();

            string resp = mInfoHandler.ExecuteAdminCommand(msg.Str);

            // A new message is built for the reply instead of reusing the request message.
            StringMessage ret = new StringMessage ();
            ret.Str = resp;

            return ret;
        }

        /// <summary>
        /// Assigned once in the constructor and never reassigned, so every request reaches the same
        /// handler instance.
        /// </summary>
        IInfoHandler mInfoHandler;
        /// <summary>
        /// Built in the constructor and only read afterwards, by Handles.
        /// </summary>
        MethodRange mMethodRange;
    }
}
