/*
 * Serializable, byte-backed kinds of code review comment, with explicit values 0 to 6.
 */
namespace Codice.CM.Common
{
    [System.Serializable]
    public enum CodeReviewCommentType : byte
    {
        Comment = 0,
        Change = 1,
        Question = 2,
        Conversation = 3,
        Timeline = 4,
        Script = 5,
        Discarded = 6
    }
}
