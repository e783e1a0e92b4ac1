/*
 * Carries server certificate details and a flag saying whether to add the certificate to a store,
 * under version one. The certificate is flattened by two internal static helpers, which other code
 * in the assembly can also call. Both helpers use one fixed layout: seven strings, then three
 * booleans, then the two host names. The store flag is written after the certificate.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class InstallServerCertificateMessage : INetworkMessage
    {
        public byte Version = 1;

        public PlasticCertInfo CertificateInfo;
        public bool AddToStore;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializePlasticCertInfo(CertificateInfo, writer);
            writer.WriteBool(AddToStore);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            CertificateInfo = DeserializePlasticCertInfo(reader);
            AddToStore = reader.ReadBoolean();
        }

        internal static void SerializePlasticCertInfo(
            PlasticCertInfo cert,
            PlasticBinaryWriter writer)
        {
            // Unlike the cloud messages, no presence flags are written here: each string goes
            // directly to WriteString. The matching reader expects exactly this order of seven
            // strings, three booleans and two strings.
            writer.WriteString(cert.Subject);
            writer.WriteString(cert.Issuer);
            writer.WriteString(cert.Format);
            writer.WriteString(cert.ExpirationDateString);
            writer.WriteString(cert.KeyAlgorithm);
            writer.WriteString(cert.CertHashString);
            writer.WriteString(cert.CalculatedMd5);
            writer.WriteBool(cert.bAlreadyInstalledOnServer);
            writer.WriteBool(cert.NeedsUserCertValidation);
            writer.WriteBool(cert.NeedsUserHostValidation);
            writer.WriteString(cert.Hostname);
            writer.WriteString(cert.CertHostname);
        }

        internal static PlasticCertInfo DeserializePlasticCertInfo(
            PlasticBinaryReader reader)
        {
            // Creates a new certificate info and assigns fields in the same order
            // SerializePlasticCertInfo writes them, so reordering a field in one method must be
            // mirrored in the other.
            PlasticCertInfo result = new PlasticCertInfo();

            result.Subject = reader.ReadString();
            result.Issuer = reader.ReadString();
            result.Format = reader.ReadString();
            result.ExpirationDateString = reader.ReadString();
            result.KeyAlgorithm = reader.ReadString();
            result.CertHashString = reader.ReadString();
            result.CalculatedMd5 = reader.ReadString();
            result.bAlreadyInstalledOnServer = reader.ReadBoolean();
            result.NeedsUserCertValidation = reader.ReadBoolean();
            result.NeedsUserHostValidation = reader.ReadBoolean();
            result.Hostname = reader.ReadString();
            result.CertHostname = reader.ReadString();

            return result;
        }
    }
}
