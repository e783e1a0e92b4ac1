namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One repository (or module) of the repositories file. The file is a LockedStorageFile, so
    /// rows are written field by field by RepositoryWriter and have variable size.
    /// </summary>
    public struct RepositoryRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int ModuleId;
        public int ParentModuleId;
        public int OwnerId;
        public byte[] Guid;
        public string Name;

        internal static readonly RepositoryRow Empty = new RepositoryRow(
            -1, -1, -1, -1, new byte[16], string.Empty);

        public RepositoryRow(
            int id, int moduleId, int parentModuleId, int ownerId, byte[] guid, string name)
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
