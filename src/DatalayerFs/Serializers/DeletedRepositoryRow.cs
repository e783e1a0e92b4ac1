/*
 * Holds a repository's fields as a managed row, together with the time it was deleted in ticks.
 * Unlike the fixed rows, it has variable-length Name and Guid fields and goes through a binary
 * reader and writer.
 */
using System;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A repository row of the deleted repositories file, plus the time (ticks) it was deleted.
    /// </summary>
    public struct DeletedRepositoryRow
    {
        internal const short VERSION = 1;

        public uint Id;
        public uint ModuleId;
        public uint ParentModuleId;
        public int OwnerId;
        public byte[] Guid;
        public string Name;
        public long DeleteTimeStamp;

        /// <summary>
        /// The empty row copies RepositoryRow.Empty and has a delete time of 0 ticks.
        /// </summary>
        internal static readonly DeletedRepositoryRow Empty = new DeletedRepositoryRow(
            RepositoryRow.Empty, DateTime.MinValue);

        public DeletedRepositoryRow(RepositoryRow repository, DateTime utcDeleteTime)
        {
            Id = repository.Id;
            ModuleId = repository.ModuleId;
            ParentModuleId = repository.ParentModuleId;
            OwnerId = repository.OwnerId;
            Guid = repository.Guid;
            Name = repository.Name;
            DeleteTimeStamp = utcDeleteTime.Ticks;
        }

        public static bool IsEmpty(ref DeletedRepositoryRow repository)
        {
            // Only the id is compared.
            return repository.Id == Empty.Id;
        }
    }
}
