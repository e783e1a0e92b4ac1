/*
 * Security decorator for server information calls: each call is forwarded to the next IInfoHandler
 * set by Chain after the check that call needs. Operations that change configuration require an
 * administrator and otherwise throw a CmException with a fixed message key: tube setup and
 * connection, license update, server encryption, certificate install and admin commands. Cloud
 * storage configuration and transfer notifications require view permission on the repository, and
 * the remaining reads pass through unchecked. With nothing chained, every forwarding call returns
 * a default before any check runs.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public class SecuredInfoHandler : System.MarshalByRefObject, IChain, Codice.CM.Interfaces.IInfoHandler, ICmService
    {
        /// <summary>
        /// A null lease keeps the remoting object alive indefinitely.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(object dst, string interfaceName)
        {
            // Only the first IInfoHandler destination is stored.
            if (interfaceName == "IInfoHandler" && mChained == null)
                mChained = (IInfoHandler)dst;
        }

        public void SetGarage(ServiceGarage garage)
        {
            // Lifecycle calls are passed on only when the chained handler also implements
            // ICmService.
            if (mChained is ICmService)
                ((ICmService)mChained).SetGarage(garage);
        }

        public void InitService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        public object GetServerInstanceId()
        {
            if (mChained == null)
                return null;

            return mChained.GetServerInstanceId();
        }

        public long GetUtcTimestamp()
        {
            if (mChained == null)
                return 0;

            return mChained.GetUtcTimestamp();
        }

        /// <summary>
        /// Reading the tube user and configuration needs no permission; only changing or connecting
        /// the tube is limited to administrators.
        /// </summary>
        public string GetTubeUser()
        {
            if (mChained == null)
                return null;

            return mChained.GetTubeUser();
        }

        public PlasticTubeConfiguration GetTubeConfiguration()
        {
            if (mChained == null)
                return null;

            return mChained.GetTubeConfiguration();
        }

        public void SetTubeConfiguration(PlasticTubeConfiguration conf)
        {
            if (mChained == null)
                return;

            // The administrator test uses the user of the current call context.
            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
                throw new CmException("ONLY_ADMIN_CAN_CONF_PLASTIC_TUBE");

            mChained.SetTubeConfiguration(conf);
        }

        public string GetCloudRoleUrl()
        {
            if (mChained == null)
                return null;

            return mChained.GetCloudRoleUrl();
        }

        /// <summary>
        /// Benchmark transfers are forwarded for any caller without a permission check.
        /// </summary>
        public DataPacket NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            if (mChained == null)
                return null;

            return mChained.NetworkBenchmarkDownload(packetSizeInMBytes);
        }

        public void NetworkBenchmarkUpload(DataPacket dataPacket)
        {
            if (mChained == null)
                return;

            mChained.NetworkBenchmarkUpload(dataPacket);
        }

        public LicenseData GetLicenseData()
        {
            if (mChained == null)
                return null;

            return mChained.GetLicenseData();
        }

        public void UpdateLicense(byte[] licenseData)
        {
            if (mChained == null)
                return;

            // A license update from a non-administrator throws before the license data reaches the
            // chained handler.
            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
                throw new CmException("ONLY_ADMIN_CAN_RENEW_LICENSE");

            mChained.UpdateLicense(licenseData);
        }

        public void ConnectToPlasticTube()
        {
            if (mChained == null)
                return;

            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
                throw new CmException("ONLY_ADMIN_CAN_CONF_PLASTIC_TUBE");

            mChained.ConnectToPlasticTube();
        }

        public void DisconnectFromPlasticTube()
        {
            if (mChained == null)
                return;

            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
                throw new CmException("ONLY_ADMIN_CAN_CONF_PLASTIC_TUBE");

            mChained.DisconnectFromPlasticTube();
        }

        public bool IsConnectedToPlasticTube()
        {
            if (mChained == null)
                return false;

            return mChained.IsConnectedToPlasticTube();
        }

        public void SetServerEncryption(
            string server, EnumCompressionType encryption, string password)
        {
            if (mChained == null)
                return;

            // Encryption settings, including the password, are passed on only for administrators.
            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
                throw new CmException("ONLY_ADMIN_CAN_SET_SERVER_ENCRYPTION");

            mChained.SetServerEncryption(
                server, encryption, password);
        }

        public CloudStorageConfiguration GetCloudStorageConfiguration(RepId repId)
        {
            if (mChained == null)
                return null;

            // View permission on the repository is required before its cloud storage configuration
            // is returned; CheckRepositoryPermission throws on failure.
            CheckRepositoryPermission(repId, Permissions.view);

            return mChained.GetCloudStorageConfiguration(repId);
        }

        public CloudStorageSasConfiguration GetCloudStorageSasConfiguration(
            RepId repId,
            CloudStorageAccessModes accessMode)
        {
            if (mChained == null)
                return null;

            // The same repository view check applies regardless of accessMode.
            CheckRepositoryPermission(repId, Permissions.view);

            return mChained.GetCloudStorageSasConfiguration(repId, accessMode);
        }

        public void InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            if (mChained == null)
                return;

            // Certificate installation is limited to administrators and uses its own message key,
            // ONLY_ADMIN_CAN_ACCEPT_CERT.
            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
                throw new CmException("ONLY_ADMIN_CAN_ACCEPT_CERT");

            mChained.InstallServerCertificate(cert, addToStore);
        }

        public void NotifyCloudTransferredSize(
            RepId repId,
            ulong dataSizeInBytes,
            ulong transferredSize,
            TransferType type)
        {
            if (mChained == null)
                return;

            // Reporting transferred sizes also requires view permission on the repository.
            CheckRepositoryPermission(repId, Permissions.view);

            mChained.NotifyCloudTransferredSize(repId, dataSizeInBytes, transferredSize, type);
        }

        public string ExecuteAdminCommand(string command)
        {
            if (mChained == null)
                return null;

            // The cloud test runs before the administrator test, so when ServerConf reports
            // IsCloud1, even administrators get ADMIN_COMMAND_NOT_ALLOWED_ON_CLOUD.
            if (ServerConf.Get().IsCloud1())
                throw new CmException("ADMIN_COMMAND_NOT_ALLOWED_ON_CLOUD");

            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
                throw new CmException("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND");

            return mChained.ExecuteAdminCommand(command);
        }

        /// <summary>
        /// Throws the security ACL exception built for the repository when the permission is
        /// missing, and returns normally when it is granted.
        /// </summary>
        static void CheckRepositoryPermission(
            RepId repId,
            Permissions permission)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(
                repId,
                permission))
                return;

            throw SecurityManager.SecurityHandler.NewSecurityAclException(
                new SOTRepository(repId), permission.ToString());
        }

        IInfoHandler mChained;
    }
}
