namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One repository (or module) of the repositories file. The file is a LockedStorageFile, so
    /// rows are written field by field by RepositoryWriter and have variable size.
    /// </summary>
    public struct RepositoryRow
    {
        internal const short VERSION = 1;

        public uint Id;
        public uint ModuleId;
        public uint ParentModuleId;
        public int OwnerId;
        public byte[] Guid;
        public string Name;

        /// <summary>
        /// The empty row has the largest id and module 0, so any module is newer than it.
        /// </summary>
        internal static readonly RepositoryRow Empty = new RepositoryRow(
            uint.MaxValue, 0, 0, -1, new byte[16], string.Empty);

        public RepositoryRow(
            uint id, uint moduleId, uint parentModuleId, int ownerId, byte[] guid, string name)
        {
            Id = id;
            ModuleId = moduleId;
            ParentModuleId = parentModuleId;
            OwnerId = ownerId;
            Guid = guid;
            Name = name;
        }

        /// <summary>
        /// Brings a deleted repository back with the data it had when it was deleted.
        /// </summary>
        public RepositoryRow(DeletedRepositoryRow deleted)
            : this(deleted.Id, deleted.ModuleId, deleted.ParentModuleId,
                deleted.OwnerId, deleted.Guid, deleted.Name)
        {
        }

        public static bool IsEmpty(ref RepositoryRow repository)
        {
            return repository.Id == Empty.Id;
        }
    }
}
