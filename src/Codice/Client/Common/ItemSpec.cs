/*
 * Plain data holders that name repository objects, plus the text prefixes for each kind of spec.
 * Each class only adds public fields to its base (RepObjectSpec, BaseRevSpec or ObjectSpec), with
 * no behavior. Revision specs split into path-based forms, which carry an item path and, for
 * PathUserRevSpec, a label, branch or changeset name, and an id-based form. SpecPreffix gathers
 * the string prefixes, such as "br:" or "cs:", for the spec kinds.
 */
using System;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class ItemSpec : RepObjectSpec
    {
        public string path;
    }

    public abstract class PathBasedRevSpec : BaseRevSpec
    {
        public string path;
    }

    public class PathUserRevSpec : PathBasedRevSpec
    {
        public string lbName;
        public string brName;
        public string csNumber;
    }

    public class RevIdUserRevSpec : BaseRevSpec
    {
        /// <summary>
        /// Starts at -1 until a caller assigns a real revision id.
        /// </summary>
        public long RevisionId = -1;
    }

    public class PathOnlyUserRevSpec : PathBasedRevSpec
    {
    }

    public class ChangesetSpec : RepObjectSpec
    {
        public long csNumber;
    }

    public class GuidChangesetSpec : ChangesetSpec
    {
        public Guid csGuid;
    }

    public class ShelveSpec : RepObjectSpec
    {
        public long shNumber;
    }

    public class BranchSpec : RepObjectSpec
    {
        public string brName;
    }

    public class MarkerSpec : RepObjectSpec
    {
        public string markerName;
    }

    public class LinkEntitySpec : RepObjectSpec
    {
        public string lnkName;
    }

    public class LinkSpec : RepObjectSpec
    {
        /// <summary>
        /// Both link endpoints are numeric object ids that stay -1 until set, unlike UserLinkSpec,
        /// whose endpoints are nested specs.
        /// </summary>
        public long srcObj = -1;
        public long dstObj = -1;
        public string lnkName;
    }

    public class UserLinkSpec : RepObjectSpec
    {
        /// <summary>
        /// Endpoints are specs themselves, so a link can point at any RepObjectSpec subclass.
        /// </summary>
        public RepObjectSpec srcObj;
        public RepObjectSpec dstObj;
        public string lnkName;
    }

    public class AttributeSpec : RepObjectSpec
    {
        public string Name;
    }

    public class SecuredPathSpec : RepObjectSpec
    {
        public string path;
        public string tag;
        /// <summary>
        /// Starts as an empty array rather than null, so code can enumerate it without a null
        /// check.
        /// </summary>
        public long[] branches = new long[] { };
    }

    public class RepositoryServerSpec : ObjectSpec
    {
        public string Server;
    }

    public class WorkspaceServerSpec : ObjectSpec
    {
        public string ServerName;
    }

    public class WorkspaceSpec : ObjectSpec
    {
        public string ClientMachine;
        public string WorkspaceName;
    }

    public class TriggerSpec : ObjectSpec
    {
        public string Server;
        public TriggerInfo trgInfo;
    }

    /// <summary>
    /// Constant prefixes that put the object kind in front of a spec string, e.g. BRANCH + "/main"
    /// gives "br:/main".
    /// </summary>
    public class SpecPreffix
    {
        public const string BRANCH = "br:";
        public const string CHANGESET = "cs:";
        public const string ITEM = "item:";
        public const string ITEMID = "itemid:";
        public const string LINK = "lnk:";
        public const string MARKER = "lb:";
        public const string PATH = "path:";
        public const string REP = "rep:";
        public const string REPSERVER = "repserver:";
        public const string REV = "rev:";
        public const string REVID = "revid:";
        public const string SERVER = "server:";
        public const string SERVERPATH = "serverpath:";
        public const string SHELVE = "sh:";
        public const string TRIGGER = "trg:";
        public const string WK = "wk:";
        public const string WKSERVER = "wkserver:";
        public const string ATTRIBUTE = "att:";
    }
}
