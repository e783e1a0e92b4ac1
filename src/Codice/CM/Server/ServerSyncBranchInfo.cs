/*
 * Exposes SyncBranchInfo's Name, along with the Id and ParentBranch fields, through
 * IBranchNameResolverData properties; setting BranchName writes Name.
 */
using PlasticPipe;
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server
{
    [System.Serializable]
    public class ServerSyncBranchInfo : SyncBranchInfo, IBranchNameResolverData
    {
        public string BranchName
        {
            get { return Name; }
            set { Name = value; }
        }
        public long ParentBranchId { get { return ParentBranch; } }
        public long BranchId { get { return Id; } }

        public long Id;
        public long ParentBranch;
    }
}
