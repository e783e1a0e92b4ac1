/*
 * A trigger as stored in the triggers file, with TriggerRow.Empty as a marker row.
 */
namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One trigger of the repositories triggers file (a LockedStorageFile).
    /// </summary>
    public struct TriggerRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int OwnerId;
        public int AclId;
        public byte Type;
        public byte EventType;
        public int Position;
        public string Name;
        public string Path;
        public string Filter;

        internal static readonly TriggerRow Empty = new TriggerRow { Id = -1, OwnerId = -1, AclId = -1, Position = -1 };

        public static bool IsEmpty(ref TriggerRow trigger)
        {
            // Only Id is compared, so any row whose Id is -1 counts as empty.
            return trigger.Id == Empty.Id;
        }
    }
}
