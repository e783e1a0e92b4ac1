/*
 * Abstract selector content that adds transformer rules and queries for repository info by path,
 * mount points, and xlinks that could not be resolved, each kept with its exception.
 */
using System.Collections.Generic;
using Codice.Client.Commands.TransformerRule;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands
{
    public abstract class TreeContent : SelectorContent
    {
        public IList<ExtendedTransformerRule> TransformerRules;

        public abstract RepositoryInfo GetRepositoryInfo(string cmPath);

        public abstract IList<MountPointWithPath> GetMountPoints();

        public abstract Dictionary<string, System.Exception> GetUnresolvedXlinks();

        public abstract bool IsUnresolvedXlink(string cmPath);
    }
}
