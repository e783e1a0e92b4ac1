/*
 * Object kinds a query can target, with explicit values; 11 is skipped, so the numbers run 0 to 10
 * and then 12 to 19.
 */
namespace Codice.CM.Common
{
    public enum EnumQueryObjectType
    {
        Revision = 0,
        Marker = 1,
        Branch = 2,
        AttributeEntity = 3,
        Attribute = 4,
        LinkEntity = 5,
        Link = 6,
        Merge = 7,
        Changeset = 8,
        Shelve = 9,
        User = 10,
        RemovedRealization = 12,
        MoveRealization = 13,
        ReplicationLog = 14,
        ReplicationSource = 15,
        Review = 16,
        ReviewComment = 17,
        SecuredPath = 18,
        ChangeReviewComment = 19,
    }
}
