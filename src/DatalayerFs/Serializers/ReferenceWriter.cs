using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Keeps the id and guid of the objects the replicated data refers to but does not hold yet.
    /// </summary>
    public static class ReferenceWriter
    {
        public static unsafe void Write(List<DataObjectBase> references, IMemoryMappedStorageFile file)
        {
            List<ReferenceRow> rows = new List<ReferenceRow>(references.Count);

            foreach (DataObjectBase reference in references)
            {
                ReferenceRow row = new ReferenceRow();
                row.Id = (int)reference.ObjId;
                ByteArrayCopier.Copy(reference.GUID.ToByteArray(), row.Guid);
                row.IsFixed = false;
                rows.Add(row);
            }

            FixedRowFile<ReferenceRow>.Write(rows, file);
        }

        /// <summary>
        /// Marks the references of the objects that arrived as fixed.
        /// </summary>
        public static void Fix(ICollection<int> ids, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ReferenceRow>.UpdateField(
                new FindByIds(new HashSet<int>(ids)), ReferenceRow.IsFixedFieldOffset, true, file);
        }

        class FindByIds : IFindCondition<ReferenceRow>
        {
            internal FindByIds(HashSet<int> ids)
            {
                mIds = ids;
            }

            bool IFindCondition<ReferenceRow>.Matches(ref ReferenceRow current)
            {
                return mIds.Contains(current.Id);
            }

            readonly HashSet<int> mIds;
        }
    }
}
