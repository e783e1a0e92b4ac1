using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    public static class LinkWriter
    {
        public static unsafe void Write(LinkInfo link, long nameOffset, IMemoryMappedStorageFile file)
        {
            LinkRow row = new LinkRow();
            // Id, owner and ACL are narrowed to int to fit the 4-byte record fields.
            row.Id = (int)link.Id;
            ByteArrayCopier.Copy(link.GUID.ToByteArray(), row.Guid);
            row.OwnerId = (int)link.FIdOwner;
            row.AclId = (int)link.FIdAcl;
            row.Timestamp = link.UtcTimeStamp.Ticks;
            row.NameOffset = nameOffset;

            FixedRowFile<LinkRow>.Write(ref row, file);
        }
    }
}
