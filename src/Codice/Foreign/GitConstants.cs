/*
 * Shared constants for git ref prefixes, path splitting, the blob copy buffer size, and SHA
 * lengths in bytes and in hex characters.
 */
namespace Codice.Foreign
{
    public class GitConstants
    {
        public const string GIT_REFS_HEADS = "refs/heads/";
        public const string GIT_REFS_TAGS = "refs/tags/";

        /// <summary>
        /// Suffix on peeled tag names; ReferenceMapper strips it when it flattens names.
        /// </summary>
        internal const string TAG_TRAILING_CHARS = "^{}";
        internal const string PATH_SEPARATOR = "/";
        internal const char PATH_SEPARATOR_CHAR = '/';
        internal const int MAX_BUFFER_SIZE = 4 * 1024 * 1024; // 4MB

        internal const short SHA_BYTE_LENGTH = 20;
        internal const short SHA_STRING_LENGTH = 40;
    }

    public class ForeignConstants
    {
        public const string TAG_BRANCH_PREFFIX = "tag-";
    }
}
