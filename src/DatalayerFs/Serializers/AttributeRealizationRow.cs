/*
 * Defines the fixed 52-byte on-disk record for an attribute realization, packed with Pack=1 so
 * that a pointer into a memory-mapped file can be read and written directly as this struct.
 * StructSize and the two field offsets let writers patch single fields in place: ValueOffset sits
 * at byte 44 of a row and Timestamp at byte 28. Empty stands for a not-found result through its Id
 * of -1, which IsEmpty tests. GetGuid turns the fixed 16-byte buffer back into a Guid.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct AttributeRealizationRow
    {
        internal const short VERSION = 1;

        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public int NotUseRemovedFieldAclId;
        public long Timestamp;
        public int AttributeId;
        public int SourceObject;
        public long ValueOffset;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 + 4 + 4 + 8 = 52 bytes; this is the stride between appended rows and
        /// must match the field list above, since Pack=1 adds no padding.
        /// </summary>
        public const int StructSize = sizeof(int) // Id;
            + 16                                  // Guid
            + sizeof(int)                         // OwnerId
            + sizeof(int)                         // NotUseRemovedFieldAclId
            + sizeof(long)                        // Timestamp
            + sizeof(int)                         // AttributeId
            + sizeof(int)                         // SourceObject
            + sizeof(long)                        // ValueOffset
            ;

        /// <summary>
        /// The terms are listed out of field order but add up to the same 44 bytes that precede
        /// ValueOffset, which UpdateAttributeRealization adds to a row offset to overwrite the
        /// value in place.
        /// </summary>
        internal const int ValueFieldOffset = sizeof(int) // Id
            + 16                                          // Guid
            + sizeof(int)                                 // OwnerId
            + sizeof(int)                                 // NotUseRemovedFieldAclId
            + sizeof(int)                                 // AttributeId
            + sizeof(int)                                 // SourceObject
            + sizeof(long)                                // Timestamp
            ;

        /// <summary>
        /// 4 + 16 + 4 + 4 = 28 bytes, the position of Timestamp inside a row.
        /// </summary>
        internal const int TimestampFieldOffset = sizeof(int) // Id
            + 16                                              // Guid
            + sizeof(int)                                     // OwnerId
            + sizeof(int)                                     // NotUseRemovedFieldAclId
            ;

        internal static readonly AttributeRealizationRow Empty = new AttributeRealizationRow(-1, new Guid().ToByteArray(), -1, 0, -1, -1);

        internal AttributeRealizationRow(
            int id,
            byte[] guid,
            int ownerId,
            long timestamp,
            int attributeId,
            int sourceObject)
        {
            this.Id = id;
            this.OwnerId = ownerId;
            this.NotUseRemovedFieldAclId = 0;
            this.Timestamp = timestamp;
            this.AttributeId = attributeId;
            this.SourceObject = sourceObject;
            this.ValueOffset = 0L;

            // A fixed buffer has to be pinned before it can be written through a pointer; the loop
            // copies guid.Length bytes, so the array is expected to be the 16 bytes that
            // Guid.ToByteArray returns.
            fixed (byte * pDest = this.Guid)
            {
                for (int i = 0; i < guid.Length; i++)
                {
                    pDest[i] = guid[i];
                }
            }
        }

        public static bool IsEmpty(ref AttributeRealizationRow attrReal)
        {
            // Only Id is compared, so any row whose Id is -1 counts as empty whatever its other
            // fields hold.
            return attrReal.Id == AttributeRealizationRow.Empty.Id;
        }

        public static Guid GetGuid(ref AttributeRealizationRow attrReal)
        {
            fixed(byte* pGuid = attrReal.Guid)
            {
                return GuidBuilder.Build(pGuid);
            }
        }
    }
}
