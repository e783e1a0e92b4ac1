namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A repository row of the deleted repositories file, plus the time it was deleted.
    /// </summary>
    public struct DeletedRepositoryRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int ModuleId;
        public int ParentModuleId;
        public int OwnerId;
        public byte[] Guid;
        public string Name;
        public long DeleteTimeStamp;

        internal static readonly DeletedRepositoryRow Empty = new DeletedRepositoryRow(
            RepositoryRow.Empty, 0);

        public DeletedRepositoryRow(RepositoryRow repository, long deleteTimeStamp)
        {
            Id = repository.Id;
            ModuleId = repository.ModuleId;
            ParentModuleId = repository.ParentModuleId;
            OwnerId = repository.OwnerId;
            Guid = repository.Guid;
            Name = repository.Name;
            DeleteTimeStamp = deleteTimeStamp;
        }

        public static bool IsEmpty(ref DeletedRepositoryRow repository)
        {
            return repository.Id == Empty.Id;
        }
    }
}
