/*
 * Reads link realization rows through FixedRowFile. A null condition asks for every row, ReadFirst
 * hands in LinkRealizationRow.Empty, and ReadOffsets finds the file offsets of the rows whose ids
 * are in the given list.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class LinkRealizationReader
    {
        public static List<LinkRealizationRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<LinkRealizationRow> Read(
            IFindCondition<LinkRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<LinkRealizationRow>.Read(condition, file);
        }

        public static LinkRealizationRow ReadFirst(
            IFindCondition<LinkRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<LinkRealizationRow>.ReadFirst(condition, file, LinkRealizationRow.Empty);
        }

        internal static List<long> ReadOffsets(List<int> linkRealIds, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<LinkRealizationRow>.FindOffsets(
                new FindConditions.FindByLinkRealizationIds(linkRealIds), file);
        }
    }
}
