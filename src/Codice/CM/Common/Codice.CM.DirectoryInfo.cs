/*
 * Gathers internal name constants: the root path and separator used in repository paths, the link
 * names that tell merge kinds apart, and the prefix that marks a deleted repository.
 */
using Codice.CM.Common.Attributes;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree.Filter;

using Codice.CM.Common.Download;

namespace Codice.CM.Common
{
    public class InternalNames
    {
        public const string RootDir = "/";
        public const char CMSeparator = '/';
        public const string CMSeparatorStr = "/";

        public const string MergeLink = "merge";
        public const string CherryPickLink = "cherrypick";
        public const string IntervalCherryPickLink = "intervalcherrypick";
        public const string CherryPickSubtractiveLink = "cherrypicksubtractive";
        public const string IntervalCherryPickSubtractiveLink = "intervalcherrypicksubtractive";
        public const string IntervalLink = "interval";

        /// <summary>
        /// RepositoryInfo.IsDeleted checks for this prefix at the start of a name, and
        /// GetDeletedRepoCleanName strips exactly its length.
        /// </summary>
        public const string DeletedRepositoryMark = "__DELETED__";
    }
}
