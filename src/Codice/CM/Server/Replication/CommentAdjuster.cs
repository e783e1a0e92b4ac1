/*
 * Truncates the comments of replicated objects to a configured maximum length, changing each
 * object in the list in place.
 */
using System.Collections;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal class CommentAdjuster
    {
        private int mMaxCommentLength;

        internal CommentAdjuster(int maxCommentLength)
        {
            mMaxCommentLength = maxCommentLength;
        }

        internal void Adjust(IList objects)
        {
            // A limit of zero turns truncation off. With a limit of 5, for example, "abcdefgh"
            // becomes "abcde".
            if (mMaxCommentLength == 0)
            {
                return;
            }

            foreach (RepObjectInfo obj in objects)
            {
                if (obj.Comment.Length > mMaxCommentLength)
                {
                    obj.Comment = obj.Comment.Substring(0, mMaxCommentLength);
                }
            }
        }
    }
}
