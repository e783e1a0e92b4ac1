/*
 * Checks a parsed query against a fixed table of queryable object types and their attributes, and
 * lists that table as text. Each public entry point that needs the table rebuilds it through
 * SemanticInfo.Build. Build maps case-insensitive object names and aliases to an object type, and
 * maps each type to an ObjectTypeAttributes set. DoSemanticAnalysis resolves the query's object
 * type, stamps every predicate with its attribute type, rejects a GUID list condition that is not
 * alone, and then hands each operand to AttributeChecker. DoResolutionBasedInRepositoryInfo is a
 * separate pass that resolves operands against repository data and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.Common
{
    public static class QuerySemanticManager
    {
        /// <summary>
        /// Order matters here. The object type must be set before attributes can be looked up. Each
        /// predicate's FieldType must be set before IsGuidListPredicate reads it, and before the
        /// predicate reaches AttributeChecker. An unknown object or attribute name throws
        /// CmException at the first one met, and any earlier predicates stay typed. Example: a
        /// revision query with GUID = 'list7' and a Date condition has two predicates; if the GUID
        /// one comes first, the loop throws on its first pass before Date is typed.
        /// </summary>
        public static void DoSemanticAnalysis(
            Query q, string stringQuery, AttributeChecker.ISeidResolver seidResolver, string customDateFormat)
        {
            // A fresh table is built on every call, so nothing is cached between queries.
            SemanticInfo semInfo = SemanticInfo.Build();

            // A name that is neither a canonical name nor an alias throws FIND_TYPE_NOT_EXISTS;
            // matching ignores case, so 'Labels' resolves to Marker through the alias table.
            q.ObjectType = GetObjectType(q.ObjectName, semInfo.ObjectNames, semInfo.ObjectAlias);
            // Every type reachable through ObjectNames or ObjectAlias needs an Objects entry;
            // otherwise this indexer throws KeyNotFoundException rather than a CmException.
            ObjectTypeAttributes objAttrs = semInfo.Objects[q.ObjectType];

            // A query with no conditions keeps the ObjectType just set and skips all attribute
            // checks.
            if (q.Conditions == null)
                return;

            // The array is fetched once here, and its length is what the list rule below compares
            // against.
            Predicate[] predicates = q.Conditions.GetPredicates();
            foreach (Predicate p in predicates)
            {
                // Throws FIND_ATTR_NOT_EXIST when the object type lacks the field, for example Id
                // on user, whose table holds only Name, Code, Active and Group.
                p.FieldType = objAttrs.GetAttributeType(p.FieldName);

                // The GUID list form is allowed only as the sole predicate, so a query with
                // exactly one predicate always passes. The length counts every predicate in the
                // query, so a list predicate fails even when it comes last.
                if (IsGuidListPredicate(p) && predicates.Length > 1)
                    throw new CmException("FIND_LIST_GUID_CONDITION_IS_NOT_ALONE");
            }

            // Runs only after every predicate has been typed and the list rule has passed for all
            // of them.
            ResolvePredicates(q, stringQuery, seidResolver, customDateFormat);
        }

        /// <summary>
        /// Returns true when there are no conditions or when every operand resolves. Returns false
        /// as soon as one operand does not, and later predicates are then never visited. Unlike
        /// DoSemanticAnalysis, it builds no table and sets no FieldType.
        /// </summary>
        public static bool DoResolutionBasedInRepositoryInfo(
            Query q,
            string stringQuery,
            AttributeChecker.ISpecGenerator specGen,
            AttributeChecker.IObjectSpecResolver specResolver)
        {
            if (q.Conditions == null)
                return true;

            Predicate[] predicates = q.Conditions.GetPredicates();
            foreach (Predicate p in predicates)
            {
                if (!AttributeChecker.ResolveAtributteForRepository(
                    p, p.Object1, stringQuery, specGen, specResolver))
                {
                    return false;
                }

                // A between predicate needs both operands to resolve; Object2 is tried only after
                // Object1 has succeeded, and other predicates check Object1 alone.
                if (p.isBetween() &&
                    !AttributeChecker.ResolveAtributteForRepository(
                    p, p.Object2, stringQuery, specGen, specResolver))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Produces a plain-text catalogue of canonical object names in sorted order, upper-cased.
        /// Each name is followed by its sorted attribute names, each indented by a tab, and then a
        /// blank line. Aliases never appear. For the user type, the block is USER, then Active,
        /// Code, Group and Name on tab-indented lines, then an empty line. Every line ends in a
        /// bare newline character, whatever the platform.
        /// </summary>
        public static string GetObjectList()
        {
            SemanticInfo semInfo = SemanticInfo.Build();

            StringBuilder sb = new StringBuilder();

            // The default string comparer is culture-sensitive, so the order of names that differ
            // in case or punctuation follows the current culture.
            List<string> sortedNames = new List<string>(semInfo.ObjectNames.Keys);
            sortedNames.Sort();

            foreach (string objName in sortedNames)
            {
                // Two lookups: the canonical name gives the type, and the type gives its
                // attributes.
                ObjectTypeAttributes attrs = semInfo.Objects[semInfo.ObjectNames[objName]];
                // Only the object name is upper-cased; attribute names keep the spelling given to
                // AddAttribute, so review prints Id while revision prints ID.
                sb.AppendFormat("{0}\n", objName.ToUpperInvariant());

                IList<string> attrList = attrs.GetAttributeList();

                foreach (string attr in attrList)
                {
                    sb.AppendFormat("\t{0}\n", attr);
                }

                sb.Append("\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Canonical names are tried before aliases, and both dictionaries ignore case under the
        /// invariant culture. A null name makes ContainsKey throw ArgumentNullException instead of
        /// the CmException below.
        /// </summary>
        static EnumQueryObjectType GetObjectType(
            string objName,
            Dictionary<string, EnumQueryObjectType> objectNames,
            Dictionary<string, EnumQueryObjectType> objectAlias)
        {
            if (objectNames.ContainsKey(objName))
            {
                return objectNames[objName];
            }

            if (objectAlias.ContainsKey(objName))
            {
                return objectAlias[objName];
            }

            throw new CmException("FIND_TYPE_NOT_EXISTS", objName);
        }

        /// <summary>
        /// True only for a single-operand "=" on a field whose type is Guid, with a string
        /// value starting with "list" in any case. For example, GUID = 'List1' matches, but Branch
        /// = 'list...' never does.
        /// </summary>
        static bool IsGuidListPredicate(Predicate p)
        {
            if (p.FieldType != EnumQueryAttributeType.Guid)
                return false;

            if (p.Operator != "=")
                return false;

            if (p.Object2 != null)
                return false;

            // A null QueryValue is not a string, so it falls out here the same way any non-string
            // value does.
            if (p.Object1.QueryValue is string == false)
                return false;

            return ((string)p.Object1.QueryValue).StartsWith("list", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Passes each predicate's operands to AttributeChecker.CheckAttribute with the same query
        /// text, resolver and date format. Object2 goes through only for between predicates, and
        /// only after Object1.
        /// </summary>
        static void ResolvePredicates(
           Query q,
           string stringQuery,
           AttributeChecker.ISeidResolver seidResolver,
           string customDateFormat)
        {
            if (q.Conditions == null)
                return;

            Predicate[] predicates = q.Conditions.GetPredicates();
            foreach (Predicate p in predicates)
            {
                AttributeChecker.CheckAttribute(p, p.Object1, stringQuery, seidResolver, customDateFormat);

                if (p.isBetween())
                {
                    AttributeChecker.CheckAttribute(p, p.Object2, stringQuery, seidResolver, customDateFormat);
                }
            }
        }

        /// <summary>
        /// Lookup tables for one analysis. Objects maps each object type to its attributes,
        /// ObjectNames holds one canonical name per type, and ObjectAlias holds the extra
        /// spellings. Name and alias keys compare under the invariant culture ignoring case, so
        /// adding two keys that differ only in case to the same dictionary throws.
        /// </summary>
        class SemanticInfo
        {
            internal readonly Dictionary<EnumQueryObjectType, ObjectTypeAttributes> Objects =
                new Dictionary<EnumQueryObjectType, ObjectTypeAttributes>();

            internal readonly Dictionary<string, EnumQueryObjectType> ObjectNames =
                new Dictionary<string, EnumQueryObjectType>(StringComparer.InvariantCultureIgnoreCase);

            internal readonly Dictionary<string, EnumQueryObjectType> ObjectAlias =
                new Dictionary<string, EnumQueryObjectType>(StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Private, so that instances come only from Build, already filled.
            /// </summary>
            SemanticInfo()
            {
            }

            /// <summary>
            /// Registers each object type in turn: first its attribute set, then one canonical
            /// name, then its aliases. Dictionary.Add throws on a repeated key. A duplicate type,
            /// name or alias, or a duplicate attribute within one type, therefore makes every Build
            /// fail, and with it every query and listing. Keep canonical names and aliases disjoint
            /// as well, because a key present in both resolves through ObjectNames first.
            /// </summary>
            internal static SemanticInfo Build()
            {
                SemanticInfo info = new SemanticInfo();

                // Revision
                ObjectTypeAttributes revAttrs = new ObjectTypeAttributes();
                // Revision has the largest set here, 23 attributes. ID, GUID, Comment, Date and
                // Owner map to the shared attribute types that most other object types reuse; the
                // rest are revision-specific or replication fields.
                revAttrs.AddAttribute(
                    "ID", EnumQueryAttributeType.Id);
                revAttrs.AddAttribute(
                    "GUID", EnumQueryAttributeType.Guid);
                revAttrs.AddAttribute(
                    "Comment", EnumQueryAttributeType.Comment);
                revAttrs.AddAttribute(
                    "Type", EnumQueryAttributeType.RevisionType);
                revAttrs.AddAttribute(
                    "Date", EnumQueryAttributeType.Date);
                revAttrs.AddAttribute(
                    "Size", EnumQueryAttributeType.RevisionSize);
                revAttrs.AddAttribute(
                    "Changeset", EnumQueryAttributeType.RevisionChangeset);
                revAttrs.AddAttribute(
                    "Branch", EnumQueryAttributeType.RevisionBranch);
                revAttrs.AddAttribute(
                    "Item", EnumQueryAttributeType.RevisionItem);
                revAttrs.AddAttribute(
                    "ItemId", EnumQueryAttributeType.RevisionItemId);
                revAttrs.AddAttribute(
                    "Parent", EnumQueryAttributeType.RevisionParent);
                revAttrs.AddAttribute(
                    "Owner", EnumQueryAttributeType.Owner);
                revAttrs.AddAttribute(
                    "ReturnParent", EnumQueryAttributeType.RevisionReturnParent);
                revAttrs.AddAttribute(
                    "Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                revAttrs.AddAttribute(
                    "AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                revAttrs.AddAttribute(
                    "ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                revAttrs.AddAttribute(
                    "ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                revAttrs.AddAttribute(
                    "ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                revAttrs.AddAttribute(
                    "ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                revAttrs.AddAttribute(
                    "ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);
                revAttrs.AddAttribute(
                    "WorkspaceCheckoutId", EnumQueryAttributeType.RevisionWokspaceCheckoutId);
                revAttrs.AddAttribute(
                    "Archived", EnumQueryAttributeType.RevisionArchived);
                revAttrs.AddAttribute(
                    "Shelve", EnumQueryAttributeType.RevisionShelve);

                // The canonical name is the one GetObjectList prints, as REVISION; revs and
                // revisions only resolve queries.
                info.Objects.Add(EnumQueryObjectType.Revision, revAttrs);
                info.ObjectNames.Add("revision", EnumQueryObjectType.Revision);

                info.ObjectAlias.Add("revs", EnumQueryObjectType.Revision);
                info.ObjectAlias.Add("revisions", EnumQueryObjectType.Revision);

                // Marker
                ObjectTypeAttributes markAttrs = new ObjectTypeAttributes();
                // Branch and Branchid are two spellings mapped to the same MarkerBranch type,
                // which is allowed because their keys differ even ignoring case.
                markAttrs.AddAttribute("ID", EnumQueryAttributeType.Id);
                markAttrs.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                markAttrs.AddAttribute("Branch", EnumQueryAttributeType.MarkerBranch);
                markAttrs.AddAttribute("Branchid", EnumQueryAttributeType.MarkerBranch);
                markAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                markAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                markAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                markAttrs.AddAttribute("Name", EnumQueryAttributeType.MarkerName);
                markAttrs.AddAttribute("Changeset", EnumQueryAttributeType.MarkerChangeset);
                markAttrs.AddAttribute("Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                markAttrs.AddAttribute("AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                markAttrs.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                markAttrs.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                markAttrs.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                markAttrs.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                markAttrs.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);

                info.Objects.Add(EnumQueryObjectType.Marker, markAttrs);
                info.ObjectNames.Add("marker", EnumQueryObjectType.Marker);

                // Label and labels are aliases of Marker, so a query on labels is analysed with
                // the marker attributes above.
                info.ObjectAlias.Add("markers", EnumQueryObjectType.Marker);
                info.ObjectAlias.Add("label", EnumQueryObjectType.Marker);
                info.ObjectAlias.Add("labels", EnumQueryObjectType.Marker);

                // Branch
                ObjectTypeAttributes branAttrs = new ObjectTypeAttributes();
                // Branch shares the common and replication attributes and adds Name, Parent, Item
                // and Changesets of its own.
                branAttrs.AddAttribute("ID", EnumQueryAttributeType.Id);
                branAttrs.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                branAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                branAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                branAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                branAttrs.AddAttribute("Name", EnumQueryAttributeType.BranchName);
                branAttrs.AddAttribute("Parent", EnumQueryAttributeType.BranchParent);
                branAttrs.AddAttribute("Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                branAttrs.AddAttribute("AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                branAttrs.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                branAttrs.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                branAttrs.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                branAttrs.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                branAttrs.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);

                branAttrs.AddAttribute(
                    "Item", EnumQueryAttributeType.BranchItem);

                branAttrs.AddAttribute(
                    "Changesets", EnumQueryAttributeType.BranchChangesets);

                info.Objects.Add(EnumQueryObjectType.Branch, branAttrs);
                info.ObjectNames.Add("branch", EnumQueryObjectType.Branch);

                info.ObjectAlias.Add("branches", EnumQueryObjectType.Branch);

                // AttributeEntity
                ObjectTypeAttributes adAttrs = new ObjectTypeAttributes();
                // Registered under the canonical name attributetype. This entity has its own Name,
                // Source and Value. Unlike revision, marker or branch, it has no Attribute or
                // AttrValue entries, so conditions on those names throw here.
                adAttrs.AddAttribute("ID", EnumQueryAttributeType.Id);
                adAttrs.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                adAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                adAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                adAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                adAttrs.AddAttribute("Name", EnumQueryAttributeType.AttributeEntityName);
                adAttrs.AddAttribute("Source", EnumQueryAttributeType.AttributeEntitySource);
                adAttrs.AddAttribute("Value", EnumQueryAttributeType.AttributeEntityValue);
                adAttrs.AddAttribute("ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                adAttrs.AddAttribute("ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                adAttrs.AddAttribute("ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                adAttrs.AddAttribute("ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                adAttrs.AddAttribute("ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);

                info.Objects.Add(EnumQueryObjectType.AttributeEntity, adAttrs);
                // attributetype names this entity, while attribute further down names a different
                // object type; the two keys do not collide.
                info.ObjectNames.Add("attributetype", EnumQueryObjectType.AttributeEntity);

                info.ObjectAlias.Add("attributetypes", EnumQueryObjectType.AttributeEntity);
                info.ObjectAlias.Add("attributeentity", EnumQueryObjectType.AttributeEntity);
                info.ObjectAlias.Add("attributeentities", EnumQueryObjectType.AttributeEntity);

                // LinkEntity
                ObjectTypeAttributes ldAttrs = new ObjectTypeAttributes();
                // Link types carry the common five plus Name, Source and Destination, with no
                // replication attributes.
                ldAttrs.AddAttribute("ID", EnumQueryAttributeType.Id);
                ldAttrs.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                ldAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                ldAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                ldAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                ldAttrs.AddAttribute("Name", EnumQueryAttributeType.LinkEntityName);
                ldAttrs.AddAttribute("Source", EnumQueryAttributeType.LinkEntitySource);
                ldAttrs.AddAttribute("Destination", EnumQueryAttributeType.LinkEntityDestination);

                info.Objects.Add(EnumQueryObjectType.LinkEntity, ldAttrs);
                info.ObjectNames.Add("linktype", EnumQueryObjectType.LinkEntity);

                info.ObjectAlias.Add("linktypes", EnumQueryObjectType.LinkEntity);
                info.ObjectAlias.Add("linkentity", EnumQueryObjectType.LinkEntity);
                info.ObjectAlias.Add("linkentities", EnumQueryObjectType.LinkEntity);

                // Changeset
                ObjectTypeAttributes csetAttrs = new ObjectTypeAttributes();
                // ChangesetId sits beside the generic ID, and Parent and ReturnParent use
                // changeset-specific types; shelves below reuse ChangesetParent for their own
                // Parent.
                csetAttrs.AddAttribute(
                    "ID", EnumQueryAttributeType.Id);
                csetAttrs.AddAttribute(
                    "GUID", EnumQueryAttributeType.Guid);
                csetAttrs.AddAttribute(
                    "ChangesetId", EnumQueryAttributeType.ChangesetId);
                csetAttrs.AddAttribute(
                    "Branch", EnumQueryAttributeType.ChangesetBranch);
                csetAttrs.AddAttribute(
                    "Comment", EnumQueryAttributeType.Comment);
                csetAttrs.AddAttribute(
                    "Date", EnumQueryAttributeType.Date);
                csetAttrs.AddAttribute(
                    "Owner", EnumQueryAttributeType.Owner);
                csetAttrs.AddAttribute(
                    "Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                csetAttrs.AddAttribute(
                    "AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                csetAttrs.AddAttribute(
                    "ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                csetAttrs.AddAttribute(
                    "ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                csetAttrs.AddAttribute(
                    "ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                csetAttrs.AddAttribute(
                    "ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                csetAttrs.AddAttribute(
                    "ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);
                csetAttrs.AddAttribute(
                    "OnlyWithRevisions", EnumQueryAttributeType.ChangesetOnlyWithRevisions);
                csetAttrs.AddAttribute(
                    "Parent", EnumQueryAttributeType.ChangesetParent);
                csetAttrs.AddAttribute(
                    "ReturnParent", EnumQueryAttributeType.ChangesetReturnParent);

                info.Objects.Add(EnumQueryObjectType.Changeset, csetAttrs);
                info.ObjectNames.Add("changeset", EnumQueryObjectType.Changeset);
                info.ObjectAlias.Add("changesets", EnumQueryObjectType.Changeset);

                //Shelves
                ObjectTypeAttributes shelveAttrs = new ObjectTypeAttributes();
                // Shelve mirrors changeset without Branch, OnlyWithRevisions and ReturnParent, and
                // has ShelveId where changeset has ChangesetId.
                shelveAttrs.AddAttribute(
                    "ID", EnumQueryAttributeType.Id);
                shelveAttrs.AddAttribute(
                   "GUID", EnumQueryAttributeType.Guid);
                shelveAttrs.AddAttribute(
                    "ShelveId", EnumQueryAttributeType.ShelveId);
                shelveAttrs.AddAttribute(
                    "Parent", EnumQueryAttributeType.ChangesetParent);
                shelveAttrs.AddAttribute(
                    "Comment", EnumQueryAttributeType.Comment);
                shelveAttrs.AddAttribute(
                    "Date", EnumQueryAttributeType.Date);
                shelveAttrs.AddAttribute(
                    "Owner", EnumQueryAttributeType.Owner);
                shelveAttrs.AddAttribute(
                    "Attribute", EnumQueryAttributeType.AttributeTypeCommon);
                shelveAttrs.AddAttribute(
                    "AttrValue", EnumQueryAttributeType.AttributeValueCommon);
                shelveAttrs.AddAttribute(
                    "ReplSrcServer", EnumQueryAttributeType.ObjReplicationSourceServer);
                shelveAttrs.AddAttribute(
                    "ReplSrcRepository", EnumQueryAttributeType.ObjReplicationSourceRepository);
                shelveAttrs.AddAttribute(
                    "ReplSrcId", EnumQueryAttributeType.ObjReplicationSourceId);
                shelveAttrs.AddAttribute(
                    "ReplLogId", EnumQueryAttributeType.ObjReplicationLogId);
                shelveAttrs.AddAttribute(
                    "ReplSrcDate", EnumQueryAttributeType.ObjReplicationSourceDate);

                info.Objects.Add(EnumQueryObjectType.Shelve, shelveAttrs);
                info.ObjectNames.Add("shelve", EnumQueryObjectType.Shelve);

                info.ObjectAlias.Add("shelves", EnumQueryObjectType.Shelve);

                // User
                ObjectTypeAttributes usrAttrs = new ObjectTypeAttributes();
                // Users have no ID or GUID, so the GUID list rule never triggers on them, and a
                // condition on either name throws FIND_ATTR_NOT_EXIST.
                usrAttrs.AddAttribute(
                    "Name", EnumQueryAttributeType.UserName);
                usrAttrs.AddAttribute(
                    "Code", EnumQueryAttributeType.UserCode);
                usrAttrs.AddAttribute(
                    "Active", EnumQueryAttributeType.UserActive);
                usrAttrs.AddAttribute(
                    "Group", EnumQueryAttributeType.UserGroup);

                info.Objects.Add(EnumQueryObjectType.User, usrAttrs);
                info.ObjectNames.Add("user", EnumQueryObjectType.User);
                info.ObjectAlias.Add("users", EnumQueryObjectType.User);

                // Link
                ObjectTypeAttributes lnkAttrs = new ObjectTypeAttributes();
                // Link and merge both map Type to LinkType, so that field is typed the same in
                // either object.
                lnkAttrs.AddAttribute("ID", EnumQueryAttributeType.Id);
                lnkAttrs.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                lnkAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                lnkAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                lnkAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                lnkAttrs.AddAttribute("Type", EnumQueryAttributeType.LinkType);
                lnkAttrs.AddAttribute("SrcObj", EnumQueryAttributeType.LinkSrcObj);
                lnkAttrs.AddAttribute("DstObj", EnumQueryAttributeType.LinkDstObj);

                info.Objects.Add(EnumQueryObjectType.Link, lnkAttrs);
                info.ObjectNames.Add("link", EnumQueryObjectType.Link);
                info.ObjectAlias.Add("links", EnumQueryObjectType.Link);

                //Merge
                ObjectTypeAttributes mrgAttrs = new ObjectTypeAttributes();
                // Merge has no Comment attribute, and its two ends are given both as branches and
                // as changesets.
                mrgAttrs.AddAttribute("ID", EnumQueryAttributeType.Id);
                mrgAttrs.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                mrgAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                mrgAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                mrgAttrs.AddAttribute("Type", EnumQueryAttributeType.LinkType);
                mrgAttrs.AddAttribute("SrcBranch", EnumQueryAttributeType.MergeSrcBranch);
                mrgAttrs.AddAttribute("DstBranch", EnumQueryAttributeType.MergeDstBranch);
                mrgAttrs.AddAttribute("SrcChangeset", EnumQueryAttributeType.MergeSrcChangeset);
                mrgAttrs.AddAttribute("DstChangeset", EnumQueryAttributeType.MergeDstChangeset);

                info.Objects.Add(EnumQueryObjectType.Merge, mrgAttrs);
                info.ObjectNames.Add("merge", EnumQueryObjectType.Merge);
                info.ObjectAlias.Add("merges", EnumQueryObjectType.Merge);

                // Attribute
                ObjectTypeAttributes attrAttrs = new ObjectTypeAttributes();
                // Canonical attribute, with aliases attributes and attr; its Type field uses
                // AttributeType rather than the AttributeTypeCommon used by revisions and
                // branches.
                attrAttrs.AddAttribute("ID", EnumQueryAttributeType.Id);
                attrAttrs.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                attrAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                attrAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                attrAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                attrAttrs.AddAttribute("Type", EnumQueryAttributeType.AttributeType);
                attrAttrs.AddAttribute("SrcObj", EnumQueryAttributeType.AttributeSrcObj);
                attrAttrs.AddAttribute("Value", EnumQueryAttributeType.AttributeValue);

                info.Objects.Add(EnumQueryObjectType.Attribute, attrAttrs);
                info.ObjectNames.Add("attribute", EnumQueryObjectType.Attribute);
                info.ObjectAlias.Add("attributes", EnumQueryObjectType.Attribute);
                info.ObjectAlias.Add("attr", EnumQueryObjectType.Attribute);

                // Removed
                ObjectTypeAttributes removedAttrs = new ObjectTypeAttributes();
                // Removed has no ID or GUID. DirRev maps to MoveSrcDirRev, the same type as
                // SrcDirRev on moved. Changeset, Branch, Item and ItemId reuse the revision types.
                removedAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                removedAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                removedAttrs.AddAttribute("DirRev", EnumQueryAttributeType.MoveSrcDirRev);
                removedAttrs.AddAttribute("Changeset", EnumQueryAttributeType.RevisionChangeset);
                removedAttrs.AddAttribute("Branch", EnumQueryAttributeType.RevisionBranch);
                removedAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                removedAttrs.AddAttribute("Item", EnumQueryAttributeType.RevisionItem);
                removedAttrs.AddAttribute("ItemId", EnumQueryAttributeType.RevisionItemId);

                info.Objects.Add(EnumQueryObjectType.RemovedRealization, removedAttrs);
                info.ObjectNames.Add("removed", EnumQueryObjectType.RemovedRealization);

                info.ObjectAlias.Add("rm", EnumQueryObjectType.RemovedRealization);

                // Moved
                ObjectTypeAttributes movedAttrs = new ObjectTypeAttributes();
                // Each move is described by a source and a destination triple of directory
                // revision, changeset and branch, plus the Item and ItemId fields shared with
                // removed.
                movedAttrs.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                movedAttrs.AddAttribute("Date", EnumQueryAttributeType.Date);
                movedAttrs.AddAttribute("SrcDirRev", EnumQueryAttributeType.MoveSrcDirRev);
                movedAttrs.AddAttribute("SrcChangeset", EnumQueryAttributeType.MoveSrcChangeset);
                movedAttrs.AddAttribute("SrcBranch", EnumQueryAttributeType.MoveSrcBranch);
                movedAttrs.AddAttribute("DstDirRev", EnumQueryAttributeType.MoveDstDirRev);
                movedAttrs.AddAttribute("DstChangeset", EnumQueryAttributeType.MoveDstChangeset);
                movedAttrs.AddAttribute("DstBranch", EnumQueryAttributeType.MoveDstBranch);
                movedAttrs.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                movedAttrs.AddAttribute("Item", EnumQueryAttributeType.RevisionItem);
                movedAttrs.AddAttribute("ItemId", EnumQueryAttributeType.RevisionItemId);

                info.Objects.Add(EnumQueryObjectType.MoveRealization, movedAttrs);
                info.ObjectNames.Add("moved", EnumQueryObjectType.MoveRealization);

                info.ObjectAlias.Add("mv", EnumQueryObjectType.MoveRealization);

                // Replication Source
                ObjectTypeAttributes replicationSource = new ObjectTypeAttributes();
                // ID here maps to SourceId rather than the generic Id type that most other objects
                // use.
                replicationSource.AddAttribute(
                    "ID", EnumQueryAttributeType.SourceId);
                replicationSource.AddAttribute(
                    "Server", EnumQueryAttributeType.SourceServer);
                replicationSource.AddAttribute(
                    "RepositoryName", EnumQueryAttributeType.SourceRepository);
                info.Objects.Add(EnumQueryObjectType.ReplicationSource, replicationSource);
                info.ObjectNames.Add("replicationsource", EnumQueryObjectType.ReplicationSource);
                // replsource and source are aliases only, so listings show this type just as
                // REPLICATIONSOURCE.
                info.ObjectAlias.Add("replsource", EnumQueryObjectType.ReplicationSource);
                info.ObjectAlias.Add("source", EnumQueryObjectType.ReplicationSource);

                // Replication Log
                ObjectTypeAttributes replicationLog = new ObjectTypeAttributes();
                // Replication log also has its own ID type. Server and RepositoryName share
                // SourceServer and SourceRepository with replication source.
                replicationLog.AddAttribute(
                    "ID", EnumQueryAttributeType.ReplicationLogId);
                replicationLog.AddAttribute(
                    "Date", EnumQueryAttributeType.ReplicationLogDate);
                replicationLog.AddAttribute(
                    "Owner", EnumQueryAttributeType.ReplicationLogOwner);
                replicationLog.AddAttribute(
                    "Package", EnumQueryAttributeType.ReplicationLogPackage);
                replicationLog.AddAttribute(
                    "Branch", EnumQueryAttributeType.ReplicationLogBranch);
                replicationLog.AddAttribute(
                    "Server", EnumQueryAttributeType.SourceServer);
                replicationLog.AddAttribute(
                    "RepositoryName", EnumQueryAttributeType.SourceRepository);
                info.Objects.Add(EnumQueryObjectType.ReplicationLog, replicationLog);
                info.ObjectNames.Add("replicationlog", EnumQueryObjectType.ReplicationLog);
                info.ObjectAlias.Add("replication", EnumQueryObjectType.ReplicationLog);

                // Reviews
                ObjectTypeAttributes reviewAttrs = new ObjectTypeAttributes();
                // Id is spelled differently from ID elsewhere. Lookups ignore case, so conditions
                // match either spelling, but GetObjectList prints Id for reviews.
                reviewAttrs.AddAttribute(
                    "Id", EnumQueryAttributeType.Id);
                reviewAttrs.AddAttribute(
                    "GUID", EnumQueryAttributeType.Guid);
                reviewAttrs.AddAttribute(
                    "Date", EnumQueryAttributeType.Date);
                reviewAttrs.AddAttribute(
                    "Comment", EnumQueryAttributeType.Comment);
                reviewAttrs.AddAttribute(
                    "Owner", EnumQueryAttributeType.Owner);
                reviewAttrs.AddAttribute(
                    "Title", EnumQueryAttributeType.ReviewTitle);
                reviewAttrs.AddAttribute(
                    "Assignee", EnumQueryAttributeType.ReviewAssignee);
                reviewAttrs.AddAttribute(
                    "Status", EnumQueryAttributeType.ReviewStatus);
                reviewAttrs.AddAttribute(
                    "Target", EnumQueryAttributeType.ReviewTarget);
                reviewAttrs.AddAttribute(
                    "TargetId", EnumQueryAttributeType.ReviewTargetId);
                reviewAttrs.AddAttribute(
                    "TargetType", EnumQueryAttributeType.ReviewTargetType);

                info.Objects.Add(EnumQueryObjectType.Review, reviewAttrs);
                info.ObjectNames.Add("review", EnumQueryObjectType.Review);
                info.ObjectAlias.Add("reviews", EnumQueryObjectType.Review);

                // Review Comments
                ObjectTypeAttributes reviewCommentAttrs = new ObjectTypeAttributes();
                // ReviewId and Review both map to CommentReviewId, giving two names for one field.
                reviewCommentAttrs.AddAttribute(
                    "Id", EnumQueryAttributeType.Id);
                reviewCommentAttrs.AddAttribute(
                    "GUID", EnumQueryAttributeType.Guid);
                reviewCommentAttrs.AddAttribute(
                    "Date", EnumQueryAttributeType.Date);
                reviewCommentAttrs.AddAttribute(
                    "Comment", EnumQueryAttributeType.Comment);
                reviewCommentAttrs.AddAttribute(
                    "Owner", EnumQueryAttributeType.Owner);
                reviewCommentAttrs.AddAttribute(
                    "RevisionId", EnumQueryAttributeType.CommentRevisionId);
                reviewCommentAttrs.AddAttribute(
                    "ReviewId", EnumQueryAttributeType.CommentReviewId);
                reviewCommentAttrs.AddAttribute(
                    "Review", EnumQueryAttributeType.CommentReviewId);
                reviewCommentAttrs.AddAttribute(
                    "Location", EnumQueryAttributeType.CommentLocationSpec);

                info.Objects.Add(EnumQueryObjectType.ReviewComment, reviewCommentAttrs);
                info.ObjectNames.Add("reviewcomment", EnumQueryObjectType.ReviewComment);
                info.ObjectAlias.Add("reviewcomments", EnumQueryObjectType.ReviewComment);
                // Four aliases resolve here; rc and the crc below are distinct keys that map to
                // different comment types.
                info.ObjectAlias.Add("revcomm", EnumQueryObjectType.ReviewComment);
                info.ObjectAlias.Add("revcom", EnumQueryObjectType.ReviewComment);
                info.ObjectAlias.Add("rc", EnumQueryObjectType.ReviewComment);

                // Change Review Comments
                ObjectTypeAttributes changeReviewCommentAttrs = new ObjectTypeAttributes();
                // Repeats all nine review comment attributes and adds Parent, Type, Changeset and
                // AppliedInChangeset. A change to the shared part has to be made in both blocks to
                // keep them alike.
                changeReviewCommentAttrs.AddAttribute(
                    "Id", EnumQueryAttributeType.Id);
                changeReviewCommentAttrs.AddAttribute(
                    "GUID", EnumQueryAttributeType.Guid);
                changeReviewCommentAttrs.AddAttribute(
                    "Date", EnumQueryAttributeType.Date);
                changeReviewCommentAttrs.AddAttribute(
                    "Comment", EnumQueryAttributeType.Comment);
                changeReviewCommentAttrs.AddAttribute(
                    "Owner", EnumQueryAttributeType.Owner);
                changeReviewCommentAttrs.AddAttribute(
                    "RevisionId", EnumQueryAttributeType.CommentRevisionId);
                changeReviewCommentAttrs.AddAttribute(
                    "ReviewId", EnumQueryAttributeType.CommentReviewId);
                changeReviewCommentAttrs.AddAttribute(
                    "Review", EnumQueryAttributeType.CommentReviewId);
                changeReviewCommentAttrs.AddAttribute(
                    "Location", EnumQueryAttributeType.CommentLocationSpec);
                changeReviewCommentAttrs.AddAttribute(
                    "Parent", EnumQueryAttributeType.CommentParentId);
                changeReviewCommentAttrs.AddAttribute(
                    "Type", EnumQueryAttributeType.CommentType);
                changeReviewCommentAttrs.AddAttribute(
                    "Changeset", EnumQueryAttributeType.CommentChangesetId);
                changeReviewCommentAttrs.AddAttribute(
                    "AppliedInChangeset", EnumQueryAttributeType.CommentAppliedInChangesetId);

                info.Objects.Add(EnumQueryObjectType.ChangeReviewComment, changeReviewCommentAttrs);
                info.ObjectNames.Add("changereviewcomment", EnumQueryObjectType.ChangeReviewComment);
                info.ObjectAlias.Add("changereviewcomments", EnumQueryObjectType.ChangeReviewComment);
                info.ObjectAlias.Add("crc", EnumQueryObjectType.ChangeReviewComment);

                // Secured Paths
                ObjectTypeAttributes securedPathAttrs = new ObjectTypeAttributes();
                // Secured paths have ID but no GUID, so the GUID list rule never applies to them;
                // Path and Tag are their own fields.
                securedPathAttrs.AddAttribute(
                    "ID", EnumQueryAttributeType.Id);
                securedPathAttrs.AddAttribute(
                    "Path", EnumQueryAttributeType.SecuredPath);
                securedPathAttrs.AddAttribute(
                    "Tag", EnumQueryAttributeType.SecuredPathTag);
                securedPathAttrs.AddAttribute(
                    "Date", EnumQueryAttributeType.Date);
                securedPathAttrs.AddAttribute(
                    "Owner", EnumQueryAttributeType.Owner);

                info.Objects.Add(EnumQueryObjectType.SecuredPath, securedPathAttrs);
                // Four aliases follow, down to the two-letter sp.
                info.ObjectNames.Add("securedpath", EnumQueryObjectType.SecuredPath);
                info.ObjectAlias.Add("securedpaths", EnumQueryObjectType.SecuredPath);
                info.ObjectAlias.Add("secpath", EnumQueryObjectType.SecuredPath);
                info.ObjectAlias.Add("secpaths", EnumQueryObjectType.SecuredPath);
                info.ObjectAlias.Add("sp", EnumQueryObjectType.SecuredPath);
                // Nineteen object types are registered in all. The filled tables go to the caller,
                // and this method keeps no reference to them.
                return info;
            }
        }
    }
}
