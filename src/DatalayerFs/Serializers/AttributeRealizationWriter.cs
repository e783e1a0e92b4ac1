/*
 * Appends, patches and removes attribute realization rows in a memory-mapped storage file, and
 * resolves attribute values to offsets in a separate values file. Write builds a row and copies it
 * into space reserved at the end of the file. UpdateAttributeRealization finds a row through
 * AttributeRealizationReader and overwrites its ValueOffset and Timestamp using the field offsets
 * of AttributeRealizationRow. Deletion also finds rows through the reader and passes their offsets
 * to ObjectRemover, and every pointer taken from the file is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.LogWrapper;
using DatalayerFs.FindConditions;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers
{
	public static class AttributeRealizationWriter
	{
		public static unsafe void Write(
			int id,
			Guid guid,
			int ownerId,
			long timestamp,
			int attributeId,
			int sourceObjectId,
			long valueOffset,
			IMemoryMappedStorageFile attrRealsFile)
		{
			int dataSize = AttributeRealizationRow.StructSize;
			long position;
			// The returned pointer is the base of the mapping and position is the byte offset
			// reserved for this row, so the row is stored at attrRealPtr + position.
			byte* attrRealPtr = attrRealsFile.AcquireAppendPointer(dataSize, out position);

			try
			{
				// The default constructor zeroes the struct, so NotUseRemovedFieldAclId is written
				// as 0.
				AttributeRealizationRow attrReal = new AttributeRealizationRow();
				attrReal.Id = id;
				ByteArrayCopier.Copy(guid.ToByteArray(), attrReal.Guid);
				attrReal.OwnerId = ownerId;
				attrReal.Timestamp = timestamp;
				attrReal.AttributeId = attributeId;
				attrReal.SourceObject = sourceObjectId;
				attrReal.ValueOffset = valueOffset;

				AttributeRealizationRow * attrRealAppend = (AttributeRealizationRow*)(attrRealPtr + position);
				*attrRealAppend = attrReal;
			}
			catch
			{
				// Releasing with a size of zero on failure keeps the reserved bytes from being
				// committed as a row; the exception is then rethrown.
				dataSize = 0;
				throw;
			}
			finally
			{
				attrRealsFile.ReleaseAppendPointer(dataSize);
			}
		}

		/// <summary>
		/// Reuses the offset of a value already stored in the values file, so repeated values share
		/// one entry; the value is appended only when the lookup returns -1.
		/// </summary>
		public static long GetValueOffset(string value, LockedStorageFile valuesFile)
		{
			long valueOffset = NameReader.FindNameOffset(value, valuesFile);
			if (valueOffset != -1)
				return valueOffset;

			return NameWriter.Write(value, valuesFile);
		}

		internal static unsafe void UpdateAttributeRealization(
			int attrRealId,
			long valueOffset,
			long utcTimeTicks,
			IMemoryMappedStorageFile file)
		{
			long attrRealOffset = AttributeRealizationReader.FindFirstAttributeRealizationOffset(
				new FindByAttributeRealizationId(attrRealId), file);

			// A missing row is only logged and the update is skipped, unlike
			// DeleteAttributeRealization, which throws.
			if (attrRealOffset == -1)
			{
				mLog.WarnFormat("UpdateAttributeRealization: attribute realization {0} not found.",
					attrRealId);
				return;
			}

            byte* pStart = file.AcquireEditPointer();
            try
            {
				// Example: for a row at offset 1000, ValueOffset is written at 1044 and Timestamp
				// at 1028, each as an 8-byte value.
				long fieldOffset = attrRealOffset + AttributeRealizationRow.ValueFieldOffset;
				long* pValueOffset = (long*)(pStart + fieldOffset);
				*pValueOffset = valueOffset;

				fieldOffset = attrRealOffset + AttributeRealizationRow.TimestampFieldOffset;
				long * pTimestamp = (long*)(pStart + fieldOffset);
				*pTimestamp = utcTimeTicks;
			}
			finally
			{
                file.ReleaseEditPointer();
            }
		}

		internal static void DeleteForCondition(
			IFindCondition<AttributeRealizationRow> condition,
			IMemoryMappedStorageFile file)
		{
			// Every row that matches the condition is collected, not only the first.
			List<long> offsets = AttributeRealizationReader.FindAttributeRealizationOffsets(
				condition, file);

			if (offsets.Count == 0)
				return;

			ObjectRemover.DeleteMany(offsets, file);
		}

		public static void DeleteAttributeRealization(int attrRealId, IMemoryMappedStorageFile file)
		{
			long attrRealOffset = AttributeRealizationReader.FindFirstAttributeRealizationOffset(
				new FindByAttributeRealizationId(attrRealId), file);

			if (attrRealOffset == -1)
				throw new Exception(string.Format(
					"Attribute realization ID {0} not found.", attrRealId));

			ObjectRemover.Delete(attrRealOffset, file);
		}

		static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
	}
}
