/*
 * Turns ItemInfo objects into ItemRow records in list order and appends them all with one
 * FixedRowFile.Write call.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    public static class ItemWriter
    {
        public static unsafe void Write(List<ItemInfo> items, IMemoryMappedStorageFile file)
        {
            List<ItemRow> rows = new List<ItemRow>(items.Count);

            foreach (ItemInfo item in items)
            {
                // new ItemRow() zeroes every field; the id and owner are cast to int and the
                // timestamp is stored as UTC ticks.
                ItemRow row = new ItemRow();
                row.Id = (int)item.Id;
                ByteArrayCopier.Copy(item.GUID.ToByteArray(), row.Guid);
                row.OwnerId = (int)item.FIdOwner;
                row.Timestamp = item.UtcTimeStamp.Ticks;
                row.Type = (byte)item.Type;
                rows.Add(row);
            }

            FixedRowFile<ItemRow>.Write(rows, file);
        }
    }
}
