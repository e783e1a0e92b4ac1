/*
 * Appends link rows whose names the caller has already written, and edits or deletes a stored row
 * found by its link id.
 */
using Codice.CM.Common;
using DatalayerFs.FindConditions;

namespace DatalayerFs.Serializers
{
    public static class LinkWriter
    {
        public static unsafe void Write(LinkInfo link, long nameOffset, IMemoryMappedStorageFile file)
        {
            LinkRow row = new LinkRow();
            // Ids are cast to int to fit the 4-byte fields; the timestamp is kept as UTC ticks.
            row.Id = (int)link.Id;
            ByteArrayCopier.Copy(link.GUID.ToByteArray(), row.Guid);
            row.OwnerId = (int)link.FIdOwner;
            row.AclId = (int)link.FIdAcl;
            row.Timestamp = link.UtcTimeStamp.Ticks;
            // The caller supplies the name's offset in the names file; no name is written here.
            row.NameOffset = nameOffset;

            FixedRowFile<LinkRow>.Write(ref row, file);
        }

        /// <summary>
        /// Appends the new name and points the row at it; the old name bytes stay.
        /// </summary>
        internal static void UpdateLinkName(
            int linkId, string newName, IMemoryMappedStorageFile linksFile, LockedStorageFile namesFile)
        {
            long linkOffset = FixedRowFile<LinkRow>.FindOffset(new FindByLinkId(linkId), linksFile);

            // An unknown id returns before the new name is written, and nothing is logged.
            if (linkOffset == -1)
                return;

            FixedRowFile<LinkRow>.UpdateField(linkOffset, LinkRow.NameFieldOffset,
                Names.NameWriter.Write(newName, namesFile), linksFile);
        }

        internal static void DeleteLink(int linkId, IMemoryMappedStorageFile file)
        {
            ObjectRemover.Delete(FixedRowFile<LinkRow>.FindOffset(new FindByLinkId(linkId), file), file);
        }
    }
}
