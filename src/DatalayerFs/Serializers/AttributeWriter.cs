/*
 * Appends attribute rows to a memory-mapped attributes file, and renames or removes existing rows.
 * Write converts an AttributeInfo into an AttributeRow and copies it into space reserved at the
 * end of the file. UpdateAttributeName appends the new name to the names file and then patches the
 * row's NameOffset in place. DeleteAttribute finds the row's offset and passes it to
 * ObjectRemover.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.Serializers
{
    public static class AttributeWriter
    {
        public static unsafe void Write(
            AttributeInfo attribute,
            long nameOffset,
            IMemoryMappedStorageFile attributesFile)
        {
            int dataSize = AttributeRow.StructSize;
            long position;
            byte * attributesPtr = attributesFile.AcquireAppendPointer(dataSize, out position);

            try
            {
                AttributeRow attrExt = new AttributeRow();
                // Id, owner and ACL ids are stored as 32-bit ints and the timestamp as UTC ticks.
                attrExt.Id = (int)attribute.Id;
                ByteArrayCopier.Copy(attribute.GUID.ToByteArray(), attrExt.Guid);
                attrExt.OwnerId = (int)attribute.FIdOwner;
                attrExt.AclId = (int)attribute.FIdAcl;
                attrExt.Timestamp = attribute.UtcTimeStamp.Ticks;
                attrExt.NameOffset = nameOffset;

                AttributeRow * attributeAppend = (AttributeRow*)(attributesPtr + position);
                *attributeAppend = attrExt;
            }
            catch
            {
                // On failure the append is released with size zero, so the reserved row is not
                // committed.
                dataSize = 0;
                throw;
            }
            finally
            {
                attributesFile.ReleaseAppendPointer(dataSize);
            }
        }

        internal static unsafe void UpdateAttributeName(
            int attrId,
            string newName,
            IMemoryMappedStorageFile attributesFile,
            LockedStorageFile namesFile)
        {
            long attrOffset = AttributeReader.FindAttributeOffset(
                new FindConditions.FindByAttributeId(attrId), attributesFile);

            // An unknown id is logged and leaves both files untouched, because the name is written
            // only after the row has been found.
            if (attrOffset == -1)
            {
                mLog.WarnFormat("UpdateAttributeName: attribute {0} not found.", attrId);
                return;
            }

            // The name is always appended and never looked up first, unlike the values in
            // AttributeRealizationWriter.GetValueOffset.
            long newNameOffset = Names.NameWriter.Write(newName, namesFile);

            byte* pStart = attributesFile.AcquireEditPointer();
            try
            {
                // NameFieldOffset is 36, so for a row at offset 500 the new 8-byte name offset is
                // written at 536.
                long fieldOffset = attrOffset + AttributeRow.NameFieldOffset;
                long* pNameOffset = (long*)(pStart + fieldOffset);
                *pNameOffset = newNameOffset;
            }
            finally
            {
                attributesFile.ReleaseEditPointer();
            }
        }

        public static void DeleteAttribute(int attrId, IMemoryMappedStorageFile file)
        {
            long attrOffset = AttributeReader.FindAttributeOffset(
                new FindConditions.FindByAttributeId(attrId), file);

            ObjectRemover.Delete(attrOffset, file);
        }

		static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
