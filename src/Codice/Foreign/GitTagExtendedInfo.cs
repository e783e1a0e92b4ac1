/*
 * Read-only record of an annotated tag: its target commit SHA, message, tagger name and tag time.
 */
namespace Codice.Foreign
{
    public class GitTagExtendedInfo
    {
        public string Comment { get { return mComment; } }
        public string Owner { get { return mOwner; } }
        public long TimeStamp { get { return mTimeStamp; } }
        public string TargetSha { get { return mTargetSha; } }

        /// <summary>
        /// GitPuller passes the tagger time as UTC ticks into timeStamp.
        /// </summary>
        public GitTagExtendedInfo(
            string target,
            string comment,
            string owner,
            long timeStamp)
        {
            mTargetSha = target;
            mComment = comment;
            mOwner = owner;
            mTimeStamp = timeStamp;
        }

        string mComment;
        string mOwner;
        long mTimeStamp;
        string mTargetSha;
    }
}
