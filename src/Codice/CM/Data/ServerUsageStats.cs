/*
 * Usage counters: server-wide totals of branches, changesets, repositories, merges and revisions,
 * and per-repository counts that start at zero.
 */
namespace Codice.CM.Data
{
    public class RepositoryServerUsageStats
    {
        public int BranchCount;
        public int ChangesetCount;
        public int RepositoryCount;
        public int MergeCount;
        public long RevisionCount;
    }

    public class RepositoryUsageStats
    {
        public uint ObjectsCount = 0;
        public uint BranchesCount = 0;
        public uint ChangesetsCount = 0;
        public uint RevisionsCount = 0;
        public uint FilesOver100MBCount = 0;
    }
}
