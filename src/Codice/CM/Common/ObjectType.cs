/*
 * Repository object kinds with explicit values that leave gaps: 6, 7, 12 and 13 are unused, and
 * Unknown stands apart at 100.
 */
namespace Codice.CM.Common
{
    public enum ObjectType
    {
        RepObject = 0,
        Branch = 1,
        Item = 2,
        Revision = 3,
        ChildItem = 4,
        LabelDeprecated = 5,
        Marker = 8,
        Link = 9,
        LinkRealization = 10,
        Attribute = 11,
        AttributeRealization = 14,
        ChangeSet = 15,
        MoveRealization = 16,
        Repository = 17,
        Review = 18,
        ReviewComment = 19,
        SecuredPath = 20,
        Unknown = 100,
    }
}
