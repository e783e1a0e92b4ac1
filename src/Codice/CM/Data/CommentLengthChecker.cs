/*
 * Throws CmException COMMENT_TOO_LONG when a comment's length exceeds the configured limit (1000
 * by default, so 1001 characters fail); null or empty comments always pass.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public class CommentLengthChecker
    {
        public static void CheckCommentLimit(
            ConnectionConfig config, string comment)
        {
            if (string.IsNullOrEmpty(comment))
                return;

            var length = comment.Length;
            var maxCommentLength = config.ConfigParams.GetCommentLimit();
            if (length > maxCommentLength)
                throw new CmException("COMMENT_TOO_LONG",
                    length, maxCommentLength);
        }
    }
}
