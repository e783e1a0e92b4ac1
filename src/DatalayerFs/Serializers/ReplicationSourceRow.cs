namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One replication source of a repository (a LockedStorageFile row): the server and
    /// repository the data came from.
    /// </summary>
    public struct ReplicationSourceRow
    {
        internal const short VERSION = 1;

        public int Id;
        public byte[] Guid;
        public string Server;
        public string Repository;

        internal static readonly ReplicationSourceRow Empty = new ReplicationSourceRow
        {
            Id = -1, Guid = new byte[16], Server = string.Empty, Repository = string.Empty
        };

        public static bool IsEmpty(ref ReplicationSourceRow source)
        {
            return source.Id == Empty.Id;
        }
    }
}
