/*
 * Client-side proxy that turns each IInfoHandler call into a remote call. Each method copies its
 * arguments into a request message, creates an empty response message of the shape it expects, and
 * hands both, with a method identifier, to the injected IInvokeMethod against the stored server.
 * It then reads its result from the response object. The server and invoker set in the constructor
 * are the only state, shared by every call, and nothing is kept between calls.
 * NotifyCloudTransferredSize is the one method with a fallback: on a version-not-supported error
 * it retries once at request version 1, except for deletions.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Codice.CM.Common.Serialization;

using PlasticPipe;
using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;
using System.IO.Compression;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Every IInfoHandler member is implemented explicitly, so callers reach these methods through
    /// an IInfoHandler reference rather than through the class type.
    /// </summary>
    public class InfoHandlerProxy : IInfoHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Hands out the same invoker this proxy uses for all its calls, so code holding the proxy
        /// as IPlasticProtocolProxy can send requests through the same channel.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// No null checks are made here; both values are stored as given and used unchanged by
        /// every later call.
        /// </summary>
        public InfoHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Request and response are both VoidMessage, so the only outcome the caller sees is
        /// whether Invoke returns or throws.
        /// </summary>
        void IInfoHandler.ConnectToPlasticTube()
        {
            VoidMessage request = new VoidMessage();
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.ConnectToPlasticTube,
                request,
                response);
        }

        void IInfoHandler.DisconnectFromPlasticTube()
        {
            VoidMessage request = new VoidMessage();
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.DisconnectFromPlasticTube,
                request,
                response);
        }

        string IInfoHandler.GetCloudRoleUrl()
        {
            VoidMessage request = new VoidMessage();
            StringMessage response = new StringMessage();

            // The result is read from the response object after Invoke returns, so this relies on
            // Invoke filling that object in place rather than returning a new one.
            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetCloudRoleUrl,
                request,
                response);

            return response.Str;
        }

        /// <summary>
        /// The repository id is the only input; the configuration comes back in the response's
        /// CloudConfiguration property.
        /// </summary>
        CloudStorageConfiguration IInfoHandler.GetCloudStorageConfiguration(
            RepId repId)
        {
            GetCloudStorageConfigurationMessage request =
                new GetCloudStorageConfigurationMessage();

            request.RepId = repId;

            CloudStorageConfigurationResponseMessage response =
                new CloudStorageConfigurationResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetCloudStorageConfiguration,
                request,
                response);

            return response.CloudConfiguration;
        }

        /// <summary>
        /// Both the repository id and the requested access mode are sent, so the returned SAS
        /// configuration is specific to that pair.
        /// </summary>
        CloudStorageSasConfiguration IInfoHandler.GetCloudStorageSasConfiguration(
            RepId repId, CloudStorageAccessModes accessMode)
        {
            GetCloudStorageSasConfigurationMessage request =
                new GetCloudStorageSasConfigurationMessage();

            request.RepId = repId;
            request.AccessMode = accessMode;

            CloudStorageSasConfigurationResponseMessage response =
                new CloudStorageSasConfigurationResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetCloudStorageSasConfiguration,
                request,
                response);

            return response.CloudConfiguration;
        }

        LicenseData IInfoHandler.GetLicenseData()
        {
            VoidMessage request = new VoidMessage();
            LicenseDataResponseMessage response = new LicenseDataResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetLiceseData,
                request,
                response);

            return response.LicenseData;
        }

        /// <summary>
        /// Returned as object, so callers must know the runtime type of the id that the response
        /// message carries.
        /// </summary>
        object IInfoHandler.GetServerInstanceId()
        {
            VoidMessage request = new VoidMessage();
            ServerInstanceIdResponseMessage response =
                new ServerInstanceIdResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetServerInstanceId,
                request,
                response);

            return response.InstanceId;
        }

        PlasticTubeConfiguration IInfoHandler.GetTubeConfiguration()
        {
            VoidMessage request = new VoidMessage();
            PlasticTubeConfigurationResponseMessage response =
                new PlasticTubeConfigurationResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetTubeConfiguration,
                request,
                response);

            return response.TubeConfiguration;
        }

        string IInfoHandler.GetTubeUser()
        {
            VoidMessage request = new VoidMessage();
            StringMessage response = new StringMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetTubeUser,
                request,
                response);

            return response.Str;
        }

        /// <summary>
        /// Returns the raw long from the Int64 response; its unit and epoch are set by the remote
        /// side, not here.
        /// </summary>
        long IInfoHandler.GetUtcTimestamp()
        {
            VoidMessage request = new VoidMessage();
            Int64ResponseMessage response = new Int64ResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetUtcTimestamp,
                request,
                response);

            return response.Response;
        }

        /// <summary>
        /// The certificate and the addToStore flag are only forwarded; nothing is installed locally
        /// by this proxy.
        /// </summary>
        void IInfoHandler.InstallServerCertificate(
            PlasticCertInfo cert,
            bool addToStore)
        {
            InstallServerCertificateMessage request =
                new InstallServerCertificateMessage();

            request.CertificateInfo = cert;
            request.AddToStore = addToStore;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.InstallServerCertificate,
                request,
                response);
        }

        bool IInfoHandler.IsConnectedToPlasticTube()
        {
            VoidMessage request = new VoidMessage();
            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.IsConnectedToPlasticTube,
                request,
                response);

            return response.Response;
        }

        /// <summary>
        /// Only the requested size goes out, as an Int32 message; the packet built remotely comes
        /// back in a DataPacketMessage.
        /// </summary>
        Codice.CM.Common.Serialization.DataPacket
            IInfoHandler.NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            Int32Message request = new Int32Message();
            request.Int32 = packetSizeInMBytes;

            DataPacketMessage response = new DataPacketMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.NetworkBenchmarkDownload,
                request,
                response);

            return response.DataPacket;
        }

        /// <summary>
        /// Reuses DataPacketMessage as the request so the caller's packet is what travels; the
        /// response carries nothing back.
        /// </summary>
        void IInfoHandler.NetworkBenchmarkUpload(
            Codice.CM.Common.Serialization.DataPacket dataPacket)
        {
            DataPacketMessage request = new DataPacketMessage();
            request.DataPacket = dataPacket;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.NetworkBenchmarckUpload,
                request,
                response);
        }

        /// <summary>
        /// All three values are placed in the request as given; no local check is made on the
        /// server name or password.
        /// </summary>
        void IInfoHandler.SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password)
        {
            SetServerEncryptionMessage request = new SetServerEncryptionMessage();

            request.Server = server;
            request.Encryption = encryption;
            request.Password = password;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.SetServerEncryption,
                request,
                response);
        }

        /// <summary>
        /// The whole configuration object is sent in one message; nothing comes back beyond success
        /// or an exception.
        /// </summary>
        void IInfoHandler.SetTubeConfiguration(PlasticTubeConfiguration conf)
        {
            SetTubeConfigurationMessage request = new SetTubeConfigurationMessage();
            request.TubeConfiguration = conf;
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.SetTubeConfiguration,
                request,
                response);
        }
        /// <summary>
        /// The license bytes are forwarded unchanged in the request message.
        /// </summary>
        void IInfoHandler.UpdateLicense(byte[] licenseData)
        {
            UpdateLicenseMessage request = new UpdateLicenseMessage();
            request.LicenseData = licenseData;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.UpdateLicense,
                request,
                response);
        }

        /// <summary>
        /// Sends a transfer-size report for a repository, falling back to an older message version
        /// when the remote side rejects the current one.
        /// </summary>
        void IInfoHandler.NotifyCloudTransferredSize(
          RepId repId,
          ulong dataSizeInBytes,
          ulong transferredSize,
          TransferType type)
        {
            NotifyCloudTransferredSizeMessage request =
                new NotifyCloudTransferredSizeMessage();

            request.RepId = repId;
            request.DataSizeInBytes = dataSizeInBytes;
            request.TransferredSize = transferredSize;
            request.Type = type;

            VoidMessage response = new VoidMessage();

            // The first attempt uses whatever Version the new request message starts with.
            try
            {
                mInvokeMethod.Invoke(
                    mServer,
                    PlasticMethods.NotifyCloudTransferredSize,
                    request,
                    response);
            }
            catch (MethodVersionNotSupportedException)
            {
                // Deletion reports are not downgraded: a bare throw rethrows the original
                // exception with its stack trace, because the version-1 retry is not attempted for
                // this transfer type.
                if (type == TransferType.Deleted)
                    throw;

                // The same request object is reused, keeping repId, sizes and type, and only its
                // version is lowered to 1 for the retry.
                request.Version = 1;

                // A fresh response avoids carrying state from the failed attempt; if this second
                // call also fails, its exception propagates to the caller uncaught.
                response = new VoidMessage();

                mInvokeMethod.Invoke(
                    mServer,
                    PlasticMethods.NotifyCloudTransferredSize,
                    request,
                    response);
            }
        }
        
        /// <summary>
        /// The command text goes out in a StringMessage and the remote output comes back as a
        /// string in the same message type.
        /// </summary>
        string IInfoHandler.ExecuteAdminCommand(string command)
        {
            StringMessage request = new StringMessage();
            request.Str = command;

            StringMessage response = new StringMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.ExecuteAdminCommand,
                request,
                response);

            return response.Str;
        }

        /// <summary>
        /// Target server passed to every Invoke call; set once in the constructor.
        /// </summary>
        PlasticServer mServer;
        /// <summary>
        /// Transport used for every remote call; also exposed through GetInvokeMethod.
        /// </summary>
        IInvokeMethod mInvokeMethod;
    }
}
