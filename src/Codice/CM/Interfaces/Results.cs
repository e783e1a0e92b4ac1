/*
 * Serializable result holders for add, check-out and check-in operations. Each carries its payload
 * plus a HasAfterTrigger flag in public fields that start as null or false, except the check-in
 * tree and changeset id.
 */
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    [System.Serializable]
    public class AddResult
    {
        public System.Collections.IList ListRevInfos = null;

        public bool HasAfterTrigger = false;
    }

    [System.Serializable]
    public class CheckOutResult
    {
        public RevisionInfoArray RevInfos = null;

        public bool HasAfterTrigger = false;
    }

    [System.Serializable]
    public class CheckInResult
    {
        public SerializedTreeNode Tree;

        public bool HasAfterTrigger = false;

        public long CreatedChangesetId;
        public string CreatedChangesets = null;
    }
}
