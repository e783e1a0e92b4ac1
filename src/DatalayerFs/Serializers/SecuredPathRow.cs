namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One secured path of a repository (a LockedStorageFile row): the path, its tag and ACL, and
    /// the branches it is restricted to (none means every branch).
    /// </summary>
    public struct SecuredPathRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int OwnerId;
        public int AclId;
        public long Timestamp;
        public string Path;
        public string Tag;
        public int[] AffectedBranches;

        internal static readonly SecuredPathRow Empty = new SecuredPathRow(
            -1, -1, -1, 0, string.Empty, string.Empty, new int[0]);

        public SecuredPathRow(
            int id, int ownerId, int aclId, long timestamp,
            string path, string tag, int[] affectedBranches)
        {
            Id = id;
            OwnerId = ownerId;
            AclId = aclId;
            Timestamp = timestamp;
            Path = path;
            Tag = tag;
            AffectedBranches = affectedBranches;
        }

        public static bool IsEmpty(ref SecuredPathRow securedPath)
        {
            return securedPath.Id == Empty.Id;
        }
    }
}
