/*
 * Declares the server information calls: instance identity and UTC clock, a download and upload
 * pair for network benchmarking, license read and update, the connect, status, disconnect and
 * configuration calls named after the tube, cloud storage settings per repository, certificate
 * installation, reporting of transferred sizes, and an admin command that takes and returns text.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces

{
    public interface IInfoHandler
    {
        object GetServerInstanceId();
        long GetUtcTimestamp();

        /// <summary>
        /// The download is sized by an int in megabytes, as the parameter name states, while the
        /// upload takes a DataPacket rather than a size.
        /// </summary>
        DataPacket NetworkBenchmarkDownload(int packetSizeInMBytes);
        void NetworkBenchmarkUpload(DataPacket dataPacket);

        LicenseData GetLicenseData();
        void UpdateLicense(byte[] licenseData);

        void ConnectToPlasticTube();
        string GetTubeUser();
        void DisconnectFromPlasticTube();
        PlasticTubeConfiguration GetTubeConfiguration();
        bool IsConnectedToPlasticTube();
        void SetServerEncryption(
            string server, EnumCompressionType encryption, string password);
        void SetTubeConfiguration(PlasticTubeConfiguration conf);

        CloudStorageConfiguration GetCloudStorageConfiguration(RepId repId);

        CloudStorageSasConfiguration GetCloudStorageSasConfiguration(
            RepId repId, CloudStorageAccessModes accessMode);

        void InstallServerCertificate(PlasticCertInfo cert, bool addToStore);
        string GetCloudRoleUrl();

        /// <summary>
        /// Two separate byte counts are reported per repository, a total data size and a
        /// transferred size, along with a TransferType.
        /// </summary>
        void NotifyCloudTransferredSize(
            RepId repId, ulong dataSizeInBytes,
            ulong transferredSize, TransferType type);

        string ExecuteAdminCommand(string command);
    }
}
