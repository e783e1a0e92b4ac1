/*
 * Plain data holders: a base carrying object id, GUID and replication log id, which default to -1,
 * Guid.Empty and -1, plus two small branch-name and labeled-changeset records.
 */
using System;

namespace Codice.CM.Data
{
    public class DataObjectBase
    {
        public long ObjId = -1;
        public Guid GUID = System.Guid.Empty;
        public long FIdReplicationLog = -1;
    }

    public sealed class BranchName
    {
        public string Name;
        public long ParentBranchId;
    }
    
    public sealed class LabeledCset
    {
        public long LabelId;
        public long ChangesetId;
    }
}
