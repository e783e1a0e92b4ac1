/*
 * Builds changeset comments with an optional traceability suffix. The suffix is the trace
 * separator followed by a format filled with the id, root path and server URI. The comment text is
 * truncated with "..." so that text plus suffix fits within PLASTIC_MAX_COMMENT_SIZE.
 */
namespace Codice.Foreign
{
    public class ForeignPullChangesetCommentBuilder
    {
        public ForeignPullChangesetCommentBuilder(
            string traceabilityInfoFormat,
            string rootPath,
            string serverUri,
            TraceInfo traceInfo)
        {
            mRootPath = rootPath;
            mServerUri = serverUri;
            // Trace text is added only when traceInfo is given, its IncludeTrace is set, and the
            // format is not null or empty.
            mbIncludeTrace = (traceInfo != null) &&
                (traceInfo.IncludeTrace) &&
                    (!string.IsNullOrEmpty(traceabilityInfoFormat));
            // The separator is stored as part of the format string, so it ends up in front of the
            // formatted trace text.
            mTraceabilityInfoFormat = (traceInfo != null) ?
                    traceInfo.Separator + traceabilityInfoFormat : string.Empty;
        }

        public string GetComment(int id, string comment)
        {
            return GetComment(id.ToString(), comment);
        }

        internal string GetComment(string id, string comment)
        {
            // init null comments
            if (comment == null)
                comment = string.Empty;

            // no traceability found
            if (!mbIncludeTrace)
                return GetReducedComment(comment, 0);

            string traceabilityInfo = GetTraceabilityInfo(id);

            comment = GetReducedComment(comment, traceabilityInfo.Length);
            
            return comment + traceabilityInfo;
        }

        string GetTraceabilityInfo(string id)
        {
            // Placeholder {0} receives the id, {1} the root path and {2} the server URI.
            return string.Format(
                mTraceabilityInfoFormat, id, mRootPath, mServerUri);
        }

        string GetReducedComment(string comment, int traceabilityInfoLength)
        {
            if (!IsCommentTooLong(comment, traceabilityInfoLength))
                return comment;

            // -3 is because we have to add '...' if we finally reducing the comment
            int maxCommentSize = PLASTIC_MAX_COMMENT_SIZE - (traceabilityInfoLength + 3);

            // Example: a 980-character comment with 50 characters of trace totals 1030, so it is
            // cut to 1000 - 53 = 947 characters. Adding "..." and the trace gives exactly 1000.
            string formattedComment = comment.Substring(0, maxCommentSize);

            return formattedComment + "...";
        }

        bool IsCommentTooLong(string comment, int traceabilityInfoLength)
        {
            int totalCommentSize = comment.Length + traceabilityInfoLength;
            // A total of exactly 1000 counts as too long. So a 1000-character comment with no
            // trace becomes 997 characters plus "...".
            return totalCommentSize >= PLASTIC_MAX_COMMENT_SIZE;
        }

        string mServerUri;
        string mRootPath;
        string mTraceabilityInfoFormat;
        bool mbIncludeTrace;

        const int PLASTIC_MAX_COMMENT_SIZE = 1000;
    }

    /// <summary>
    /// Holds the switch and separator read by ForeignPullChangesetCommentBuilder. A null instance
    /// disables the trace and the separator.
    /// </summary>
    public class TraceInfo
    {
        public bool IncludeTrace
        {
            get { return mbIncludeTrace; }
        }

        public string Separator
        {
            get { return mSeparator; }
        }

        string mSeparator;
        bool mbIncludeTrace;

        public TraceInfo(bool bIncludeTrace, string separator)
        {
            mbIncludeTrace = bIncludeTrace;
            mSeparator = separator;
        }
    }
}
