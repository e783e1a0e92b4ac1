/*
 * Implements IInfoHandler by delegating server identity, time, license, tube connection, cloud
 * storage, encryption, certificate and admin command calls straight to server-wide singletons such
 * as ServerConf, ServerStatus and the license manager. It performs no permission checks of its
 * own. Its ICmService lifecycle hooks are empty, and the chained reference is its only field.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Locator;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.AdminCommands;

namespace Codice.CM.Server
{
    public class InfoHandler : System.MarshalByRefObject, IChain, Codice.CM.Interfaces.IInfoHandler, ICmService
    {
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so the remoting lifetime
        /// manager never expires it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(object dst, string interfaceName)
        {
            // Only the first destination offered for IInfoHandler is kept; later Chain calls and
            // other interface names are ignored.
            if (interfaceName == "IInfoHandler" && mChained == null)
                mChained = (Codice.CM.Interfaces.IInfoHandler)dst;
        }

        public void SetGarage(ServiceGarage garage)
        {
        }

        public void InitService()
        {
        }

        public void ShutdownService()
        {
        }

        public object GetServerInstanceId()
        {
            return ServerId.GetServerId();
        }

        public long GetUtcTimestamp()
        {
            return SystemDateTime.GetFullTimestamp();
        }

        public DataPacket NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            DataPacket dataPacket = DataPacket.GetIOStatsDataPacket(packetSizeInMBytes);

            return dataPacket;
        }

        public void NetworkBenchmarkUpload(DataPacket dataPacket)
        {
        }

        public LicenseData GetLicenseData()
        {
            return SecurityManager.License.LicenseManagerFactory.Get().GetLicense(
                true);
        }

        public void UpdateLicense(byte[] licenseData)
        {
            SecurityManager.License.LicenseManagerFactory.Get().UpdateLicense(
                licenseData);
        }

        public void ConnectToPlasticTube()
        {
            ServerStatus.Get().GetTubeStatus().ConnectToPlasticTube(
                ServerConf.Get().GetSocketConnectTimeoutMillisec());
        }

        public string GetTubeUser()
        {
            PlasticTubeConfiguration conf =
                ServerConf.GetTubeConfiguration();

            // With no tube configuration there is no tube user, so null is returned instead of
            // dereferencing the configuration.
            if (conf == null)
                return null;

            return conf.UserName;
        }

        public void DisconnectFromPlasticTube()
        {
            ServerStatus.Get().GetTubeStatus().DisconnectFromPlasticTube();
        }

        public PlasticTubeConfiguration GetTubeConfiguration()
        {
            return ServerConf.GetTubeConfiguration();
        }

        public bool IsConnectedToPlasticTube()
        {
            return ServerStatus.Get().GetTubeStatus().IsConnectedToPlasticTube();
        }

        public void SetServerEncryption(
            string server, EnumCompressionType encryption, string password)
        {
            Encryption.DataCryptoServiceProvider.SetServerEncryption(
                server, encryption, password);
        }

        public void SetTubeConfiguration(PlasticTubeConfiguration conf)
        {
            ServerConf.SetTubeConfiguration(conf);
        }

        public CloudStorageConfiguration GetCloudStorageConfiguration(
            RepId repId)
        {
            return ServerConf.Get().GetCloudStorageConfiguration(
                repId);
        }

        public CloudStorageSasConfiguration GetCloudStorageSasConfiguration(
            RepId repId,
            CloudStorageAccessModes accessMode)
        {
            return ServerConf.Get().GetCloudStorageSasConfiguration(
                repId, accessMode);
        }

        public void InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            PlasticPipe.Certificates.ServerCertificateInstaller.InstallServerCertificate(cert, addToStore);
        }

        public string GetCloudRoleUrl()
        {
            return ServerConf.Get().CloudRoleUrl;
        }

        public void NotifyCloudTransferredSize(
            RepId repId,
            ulong dataSizeInBytes,
            ulong transferredSize,
            TransferType type)
        {
            // Usage is recorded for the organization of the current call; a call without a user is
            // recorded under an empty user name.
            string org = OrganizationContext.GetCurrentOrganization();
            SEID user = CmCallContext.Current.GetUser();

            string sUserName = user == null ? string.Empty : user.Data;

            // Uploaded grows stored data by dataSizeInBytes and counts transferredSize as
            // received. Downloaded counts only sent bytes, Deleted shrinks stored data, and any
            // other TransferType records nothing. For example, an upload of a 10 MB object that
            // transferred 4 MB adds 10 MB of data and 4 MB received.
            switch (type)
            {
                case TransferType.Uploaded:
                    ServerPartialUsage.AddDataBytes(org, repId, dataSizeInBytes);
                    ServerPartialUsage.AddReceivedBytes(org, sUserName, repId, transferredSize);
                    break;
                case TransferType.Downloaded:
                    ServerPartialUsage.AddSentBytes(org, sUserName, repId, transferredSize);
                    break;
                case TransferType.Deleted:
                    ServerPartialUsage.RemoveDataBytes(org, repId, dataSizeInBytes);
                    break;
            }
        }

        public string ExecuteAdminCommand(string command)
        {
            return AdminCommandExecutor.ExecuteCommand(command);
        }

        Codice.CM.Interfaces.IInfoHandler mChained;
    }
}
