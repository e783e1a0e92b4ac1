/*
 * Turns the result list of a find query into a JSON array for the REST API, with one JObject per
 * result holding only the requested fields, or a per-type default field list when none is given.
 * GetJsonOutput picks a formatter by query object type. Each formatter walks the field list, sends
 * the five shared repository-object fields to FillRepObjectFields and handles the remaining names
 * in its own switch. Owner names, and for revisions branch names and item paths, are first written
 * as null placeholder properties and registered with resolver objects. After every object is
 * built, each resolver's Resolve does one batched lookup and fills those placeholders in place, so
 * Resolve must run after formatting and before the array is returned. The nested
 * FindBranchWithReviewFormatter applies the same scheme to branch/review pairs whose field names
 * carry a "branch" or "review" prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers.Find
{
    /// <summary>
    /// Holds no per-call state of its own; the two static tables are built once and only read. All
    /// per-call state lives in the resolver instances that each GetJsonOutput call creates.
    /// </summary>
    class FindFormatter
    {
        /// <summary>
        /// The order of the properties in each JObject follows the order of the names in fields,
        /// because every formatter adds properties as it walks the list. Unknown names fall through
        /// the switches and are dropped silently. A name listed twice makes JObject.Add throw
        /// ArgumentException, since the property already exists. queryResult is a non-generic
        /// IList, and each foreach casts its elements to the class that matches the type; elements
        /// of another class throw InvalidCastException.
        /// </summary>
        static internal JArray GetJsonOutput(
            RepId repId,
            string seid,
            EnumQueryObjectType type,
            IList queryResult,
            List<string> fields)
        {
            // The default list is the shared cached instance, and the formatters only read it.
            // Because this lookup runs before the switch, a type missing from the cache throws
            // KeyNotFoundException here when fields is null, rather than reaching the default
            // case's message.
            if (fields == null)
                fields = mObjectFieldsCache[type];

            // One resolver serves every object in this call, including changesets nested inside
            // merges and link endpoints. All owner names are therefore fetched in a single batch
            // at the end, not once per object.
            OwnerResolver ownerResolver = new OwnerResolver();
            JArray result = new JArray();

            switch (type)
            {
                case EnumQueryObjectType.Branch:
                    foreach (BranchInfo branch in queryResult)
                        result.Add(FormatBranch(branch, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.Changeset:
                    foreach (ChangesetExtendedInfo cset in queryResult)
                        result.Add(FormatChangeset(cset, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.Shelve:
                    foreach (ChangesetInfo cset in queryResult)
                        result.Add(FormatShelve(cset, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.LinkEntity:
                    foreach (LinkInfo link in queryResult)
                        result.Add(FormatLinkEntity(link, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.AttributeEntity:
                    foreach (AttributeInfo attribute in queryResult)
                        result.Add(FormatAttributeEntity(attribute, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.User:
                    foreach (SEID user in queryResult)
                        result.Add(FormatUser(user, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.Marker:
                    foreach (MarkerExtendedInfo label in queryResult)
                        result.Add(FormatLabel(label, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.Revision:
                    // Only revisions need branch-name and item-path lookups, so these resolvers
                    // are created, and given the repository id, only for this case.
                    BranchResolver branchResolver = new BranchResolver(repId, seid);
                    ItemPathResolver itemPathResolver = new ItemPathResolver(repId, seid);

                    foreach (RevisionInfo revision in queryResult)
                        result.Add(FormatRevision(revision, fields, ownerResolver, branchResolver, itemPathResolver));

                    // Runs after the loop so that every revision has registered its placeholders
                    // first. The JProperty objects are already inside the JObjects in result, so
                    // setting their values updates the output directly.
                    branchResolver.Resolve();
                    itemPathResolver.Resolve();

                    break;
                case EnumQueryObjectType.Merge:
                    foreach (MergeLinkRealizationInfo merge in queryResult)
                        result.Add(FormatMerge(merge, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.Link:
                    foreach (LinkRealizationInfo link in queryResult)
                        result.Add(FormatLink(link, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.Attribute:
                    foreach (AttributeRealizationInfo attribute in queryResult)
                        result.Add(FormatAttribute(attribute, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.ReplicationSource:
                    // Replication sources carry no owner, so no resolver is passed and their
                    // "owner" field, if requested, is ignored.
                    foreach (ReplicationSourceInfo replSrcInfo in queryResult)
                        result.Add(FormatReplicationSource(replSrcInfo, fields));

                    break;
                case EnumQueryObjectType.ReplicationLog:
                    foreach (ReplicationLogEntryInfo replLogInfo in queryResult)
                        result.Add(FormatReplicationLog(replLogInfo, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.Review:
                    foreach (ReviewInfo review in queryResult)
                        result.Add(FormatReview(review, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.ReviewComment:
                    foreach (ReviewCommentInfo comment in queryResult)
                        result.Add(FormatReviewComment(comment, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.SecuredPath:
                    foreach (SecuredPathInfo securedPath in queryResult)
                        result.Add(FormatSecuredPath(securedPath, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.RemovedRealization:
                    foreach (RemovedRealizationInfo rv in queryResult)
                        result.Add(FormatRemoveRealization(rv, fields, ownerResolver));

                    break;
                case EnumQueryObjectType.MoveRealization:
                    foreach (MoveRealizationInfo mv in queryResult)
                        result.Add(FormatMoveRealization(mv, fields, ownerResolver));

                    break;
                // The message uses the lowercased enum name of the unsupported type.
                default:
                    throw new Exception(string.Format(
                        "The find REST API cannot process {0} queries",
                        type.ToString().ToLower()));
            }

            // Runs last so that every owner placeholder added by any formatter, nested ones
            // included, is filled before the array is returned.
            ownerResolver.Resolve();
            return result;
        }

        /// <summary>
        /// The null check matters because FormatMerge passes the base, source and destination
        /// objects, any of which may be null. In that case the caller stores a null entry instead
        /// of failing.
        /// </summary>
        static JObject FormatChangeset(ChangesetExtendedInfo cset, List<string> fields,
            OwnerResolver ownerResolver)
        {
            if (cset == null)
                return null;

            JObject result = new JObject();

            foreach (string field in fields)
            {
                // The five shared names are handled before the type's own switch. A name in
                // mObjectInRepFieldNames never reaches the switch below.
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(cset, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "changesetid":
                        result.Add("changesetid", cset.ChangesetId);
                        break;
                    case "branch":
                        result.Add("branch", cset.BranchName);
                        break;
                    case "parent":
                        result.Add("parent", cset.ParentId);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike FormatChangeset there is no null guard, so a null branch fails on the first field
        /// that reads it.
        /// </summary>
        static JObject FormatBranch(BranchInfo branch, List<string> fields, OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(branch, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        result.Add("name", branch.Name);
                        break;
                    case "changeset":
                        result.Add("changeset", branch.Changeset);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Markers are emitted under the name "label" only in spirit; the properties written are
        /// the shared fields plus name, changeset and branch name.
        /// </summary>
        static JObject FormatLabel(MarkerExtendedInfo label, List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(label, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        result.Add("name", label.Name);
                        break;
                    case "changeset":
                        result.Add("changeset", label.Changeset);
                        break;
                    case "branch":
                        result.Add("branch", label.BranchName);
                        break;
                }
            }

            return result;
        }

        static JObject FormatLinkEntity(LinkInfo link, List<string> fields, OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(link, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        result.Add("name", link.Name);
                        break;
                }
            }

            return result;
        }

        static JObject FormatAttributeEntity(AttributeInfo attribute, List<string> fields, OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(attribute, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        result.Add("name", attribute.Name);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// A shelve is read through the changeset model. Its shared fields come from the same
        /// RepObjectInfo members as a changeset's.
        /// </summary>
        static JObject FormatShelve(ChangesetInfo cset, List<string> fields, OwnerResolver ownerResolver)
        {
            if (cset == null)
                return null;

            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(cset, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "shelveid":
                        // The stored id is negated, so a ChangesetId of -5 is reported as shelveid
                        // 5.
                        result.Add("shelveid", -cset.ChangesetId);
                        break;
                    case "parent":
                        result.Add("parent", cset.ParentId);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// A user is a bare SEID rather than a repository object. The shared fields are never
        /// looked up, so "id", "date" and the rest are ignored for users.
        /// </summary>
        static JObject FormatUser(SEID user, List<string> fields, OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                switch (field)
                {
                    case "name":
                        // The value starts as null and is replaced by the resolved name when
                        // OwnerResolver.Resolve runs at the end of GetJsonOutput.
                        JProperty ownerProp = new JProperty("name", null);
                        ownerResolver.AddOwnerToResolve(ownerProp, user);
                        result.Add(ownerProp);
                        break;
                    case "code":
                        result.Add("code", user.Data);
                        break;
                    case "group":
                        result.Add("group", user.IsGroup);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The base, src and dst values are nested changeset objects formatted with the full
        /// default changeset field list, whatever the caller asked for. Their owners join the same
        /// batched resolution.
        /// </summary>
        static JObject FormatMerge(MergeLinkRealizationInfo merge, List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(merge, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "type":
                        result.Add("type", merge.LinkName);
                        break;
                    case "base":
                        // The cast assumes the merge endpoints are ChangesetExtendedInfo; any
                        // other class throws InvalidCastException. A null endpoint passes through
                        // the cast and yields a null entry.
                        result.Add("base", FormatChangeset(
                            (ChangesetExtendedInfo)merge.BaseObject,
                            mObjectFieldsCache[EnumQueryObjectType.Changeset],
                            ownerResolver));
                        break;
                    case "src":
                        result.Add("src", FormatChangeset(
                            (ChangesetExtendedInfo)merge.SourceObject,
                            mObjectFieldsCache[EnumQueryObjectType.Changeset],
                            ownerResolver));
                        break;
                    case "dst":
                        result.Add("dst", FormatChangeset(
                            (ChangesetExtendedInfo)merge.DestinationObject,
                            mObjectFieldsCache[EnumQueryObjectType.Changeset],
                            ownerResolver));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Link endpoints are formatted with FormatRepObject's fixed property set, not with the
        /// requested fields.
        /// </summary>
        static JObject FormatLink(LinkRealizationInfo link, List<string> fields, OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(link, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "type":
                        result.Add("type", link.LinkName);
                        break;
                    case "src":
                        result.Add("src", FormatRepObject(link.SourceObject, ownerResolver));
                        break;
                    case "dst":
                        result.Add("dst", FormatRepObject(link.DestinationObject, ownerResolver));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// "name" here is the attribute's name, taken from the realization. "src" is the object the
        /// attribute is applied to, given as a fixed four-property object.
        /// </summary>
        static JObject FormatAttribute(AttributeRealizationInfo attReal, List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(attReal, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        result.Add("name", attReal.AttributeName);
                        break;
                    case "value":
                        result.Add("value", attReal.Value);
                        break;
                    case "src":
                        result.Add("src", FormatRepObject(attReal.SourceObject, ownerResolver));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// No shared-field pass is done here, so "id" and "guid" are read through this switch from
        /// the replication source itself.
        /// </summary>
        static JObject FormatReplicationSource(ReplicationSourceInfo replSource, List<string> fields)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                switch (field)
                {
                    case "id":
                        result.Add("id", replSource.Id);
                        break;
                    case "server":
                        result.Add("server", replSource.Server);
                        break;
                    case "repository":
                        result.Add("repository", replSource.RepositoryName);
                        break;
                    case "guid":
                        result.Add("guid", replSource.GUID);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The owner is handled inline instead of through FillRepObjectFields, because a log entry
        /// is not passed as a RepObjectInfo here. Server and repository come from the entry's
        /// Source.
        /// </summary>
        static JObject FormatReplicationLog(
            ReplicationLogEntryInfo replLog,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                switch (field)
                {
                    case "id":
                        result.Add("id", replLog.Id);
                        break;
                    case "owner":
                        JProperty ownerProp = new JProperty("owner", null);
                        ownerResolver.AddOwnerToResolve(ownerProp, replLog.Owner);
                        result.Add(ownerProp);
                        break;
                    case "date":
                        result.Add("date", replLog.UtcTimeStamp);
                        break;
                    case "server":
                        result.Add("server", replLog.Source.Server);
                        break;
                    case "repository":
                        result.Add("repository", replLog.Source.RepositoryName);
                        break;
                    case "package":
                        result.Add("package", replLog.bPackage);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for a null revision. "path" and "branch" are deferred: each gets a null
        /// placeholder that the item-path and branch resolvers fill after all revisions are
        /// formatted.
        /// </summary>
        static JObject FormatRevision(
            RevisionInfo rev,
            List<string> fields,
            OwnerResolver ownerResolver,
            BranchResolver branchResolver,
            ItemPathResolver pathResolver)
        {
            if (rev == null)
                return null;

            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(rev, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "changeset":
                        result.Add("changeset", rev.Changeset);
                        break;
                    case "size":
                        result.Add("size", rev.Size);
                        break;
                    case "type":
                        // The enum is mapped to a short lowercase word, for example enDirectory
                        // becomes "dir".
                        result.Add("type", GetRevisionType(rev.Type));
                        break;
                    case "parent":
                        result.Add("parent", rev.ParentId);
                        break;
                    case "itemid":
                        result.Add("itemid", rev.ItemId);
                        break;
                    case "hash":
                        result.Add("hash", rev.Hash);
                        break;
                    case "path":
                        // Registered by item id. ItemPathResolver later looks up the last known
                        // name for each distinct id and writes it here.
                        JProperty itemPathProp = new JProperty("path", null);
                        pathResolver.AddItemToResolve(itemPathProp, rev.ItemId);
                        result.Add(itemPathProp);
                        break;
                    case "branch":
                        // Registered by branch id. BranchResolver writes the branch name, or an
                        // empty string if the lookup did not return that id.
                        JProperty brProp = new JProperty("branch", null);
                        branchResolver.AddBranchToResolve(brProp, rev.BranchId);
                        result.Add(brProp);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// "status" is the raw status id, not a text label. "targettype" is the enum's name in
        /// lowercase. The target id is written under "target", unlike the "targetid" key used by
        /// the branch-with-review formatter.
        /// </summary>
        static JObject FormatReview(ReviewInfo review, List<string> fields, OwnerResolver ownerResolver)
        {
            JObject result = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(review, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "title":
                        result.Add("title", review.Title);
                        break;
                    case "status":
                        result.Add("status",
                            review.StatusId);
                        break;
                    case "targettype":
                        result.Add("targettype",
                            review.TargetType.ToString().ToLower());
                        break;
                    case "target":
                        result.Add("target", review.TargetId);
                        break;
                    case "assignee":
                        // The assignee is a SEID, resolved to a name in the same batch as the
                        // owners.
                        JProperty assigneeProp = new JProperty("assignee", null);
                        ownerResolver.AddOwnerToResolve(assigneeProp, review.Assignee);
                        result.Add(assigneeProp);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The comment text itself comes through the shared "comment" field. This switch adds the
        /// ids linking the comment to its revision and review, and the location spec.
        /// </summary>
        static JObject FormatReviewComment(
            ReviewCommentInfo comment,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(comment, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "revisionid":
                        result.Add("revisionid", comment.RevisionId);
                        break;
                    case "reviewid":
                        result.Add("reviewid", comment.ReviewId);
                        break;
                    case "location":
                        result.Add("location", comment.LocationSpec);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The parameter holds a secured path, not a review comment. Path and tag are written as
        /// they are, and "branches" is the list of branch ids.
        /// </summary>
        static JObject FormatSecuredPath(
            SecuredPathInfo comment,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(comment, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "path":
                        result.Add("path", comment.Path);
                        break;
                    case "tag":
                        result.Add("tag", comment.Tag);
                        break;
                    case "branches":
                        // JArray enumerates BrIds, so each branch id becomes one element of the
                        // array.
                        result.Add("branches", new JArray(comment.BrIds));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The changeset is taken from DirRev, the directory revision in the removal, rather than
        /// from the realization object. "path" is its CmPath.
        /// </summary>
        static JObject FormatRemoveRealization(
            RemovedRealizationInfo rm,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(rm, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "itemid":
                        result.Add("itemid", rm.ItemId);
                        break;
                    case "changeset":
                        result.Add("changeset", rm.DirRev.Changeset);
                        break;
                    case "path":
                        result.Add("path", rm.CmPath);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// The changeset is taken from DstDirRev, the destination directory revision. Both source
        /// and destination paths are reported.
        /// </summary>
        static JObject FormatMoveRealization(
            MoveRealizationInfo mv,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject result = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(mv, field, result, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "itemid":
                        result.Add("itemid", mv.ItemId);
                        break;
                    case "changeset":
                        result.Add("changeset", mv.DstDirRev.Changeset);
                        break;
                    case "srcpath":
                        result.Add("srcpath", mv.SrcCmPath);
                        break;
                    case "dstpath":
                        result.Add("dstpath", mv.DstCmPath);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Used by the top-level formatters, whose shared property names carry no prefix.
        /// </summary>
        static void FillRepObjectFields(
            RepObjectInfo repObj,
            string field,
            JObject result,
            OwnerResolver resolver)
        {
            FillRepObjectFields(repObj, field, string.Empty, result, resolver);
        }

        /// <summary>
        /// Writes one shared property named prefix plus field; for example prefix "branch" and
        /// field "id" give "branchid". Names outside the five handled cases add nothing. The owner
        /// is deferred to the resolver like every other owner.
        /// </summary>
        static void FillRepObjectFields(
            RepObjectInfo repObj,
            string field,
            string jsonFieldNamePrefix,
            JObject result,
            OwnerResolver resolver)
        {
            switch (field)
            {
                case "id":
                    result.Add(jsonFieldNamePrefix + "id", repObj.Id);
                    break;
                case "comment":
                    result.Add(jsonFieldNamePrefix + "comment", repObj.Comment);
                    break;
                case "date":
                    result.Add(jsonFieldNamePrefix + "date", repObj.UtcTimeStamp);
                    break;
                case "owner":
                    JProperty ownerProp = new JProperty(jsonFieldNamePrefix + "owner", null);
                    resolver.AddOwnerToResolve(ownerProp, repObj.Owner);
                    result.Add(ownerProp);
                    break;
                case "guid":
                    result.Add(jsonFieldNamePrefix + "guid", repObj.GUID);
                    break;
            }
        }

        /// <summary>
        /// Any revision type not listed maps to an empty string, so the "type" property is still
        /// present.
        /// </summary>
        static string GetRevisionType(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enBinaryFile:
                    return "bin";
                case EnumRevisionType.enTextFile:
                    return "text";
                case EnumRevisionType.enDirectory:
                    return "dir";
                case EnumRevisionType.enSymLink:
                    return "symlink";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Always writes id, date, comment and owner, in that order, and never guid. Returns null
        /// for a null object so that absent link and attribute endpoints become null entries.
        /// </summary>
        static JObject FormatRepObject(RepObjectInfo obj, OwnerResolver ownerResolver)
        {
            if (obj == null)
                return null;

            JObject result = new JObject();

            result.Add("id", obj.Id);
            result.Add("date", obj.UtcTimeStamp);
            result.Add("comment", obj.Comment);
            JProperty ownerProp = new JProperty("owner", null);
            ownerResolver.AddOwnerToResolve(ownerProp, obj.Owner);
            result.Add(ownerProp);
            return result;
        }

        /// <summary>
        /// Each list is the default field set for its type. Its order becomes the property order of
        /// each default JObject, because the formatters add properties while walking the list.
        /// </summary>
        static Dictionary<EnumQueryObjectType, List<string>> BuildObjectFieldsCache()
        {
            Dictionary<EnumQueryObjectType, List<string>> objectFieldsCache =
                new Dictionary<EnumQueryObjectType, List<string>>();

            objectFieldsCache.Add(EnumQueryObjectType.Revision,
                new List<string>() {
                    "id", "date", "owner", "type", "size", "changeset", "parent",
                    "item", "itemid", "branch", "path", "hash"});

            objectFieldsCache.Add(EnumQueryObjectType.Branch,
                new List<string>() {
                    "id", "comment", "date", "owner", "name", "changeset", "guid"});

            objectFieldsCache.Add(EnumQueryObjectType.Marker,
                new List<string>() {
                    "id", "comment", "date", "owner", "name", "changeset",
                    "branch", "guid"});

            objectFieldsCache.Add(EnumQueryObjectType.LinkEntity,
                new List<string>() {
                    "id", "comment", "date", "owner", "name", "guid"});

            objectFieldsCache.Add(EnumQueryObjectType.AttributeEntity,
                new List<string>() {
                    "id", "comment", "date", "owner", "name", "guid"});

            objectFieldsCache.Add(EnumQueryObjectType.Changeset,
                new List<string>() {
                    "id", "changesetid", "comment", "date", "owner",
                    "branch", "parent", "guid"});

            objectFieldsCache.Add(EnumQueryObjectType.Shelve,
                new List<string>() {
                    "id", "shelveid", "comment", "date", "owner",
                    "parent", "guid"});

            objectFieldsCache.Add(EnumQueryObjectType.User,
                new List<string>() {
                    "name", "code", "group"});

            objectFieldsCache.Add(EnumQueryObjectType.Link,
                new List<string>() {
                    "id", "comment", "date", "owner", "type", "src", "dst"});

            objectFieldsCache.Add(EnumQueryObjectType.Merge,
                new List<string>() {
                    "id", "date", "owner", "type", "src", "dst", "base"});

            objectFieldsCache.Add(EnumQueryObjectType.Attribute,
                new List<string>() {
                    "id", "comment", "date", "owner", "name", "value", "src"});

            objectFieldsCache.Add(EnumQueryObjectType.RemovedRealization,
                new List<string>() {
                    "id", "date", "owner", "itemid", "changeset", "path"});

            objectFieldsCache.Add(EnumQueryObjectType.MoveRealization,
                new List<string>() {
                    "id", "date", "owner", "itemid", "changeset", "srcpath", "dstpath"});

            objectFieldsCache.Add(EnumQueryObjectType.ReplicationSource,
                new List<string>() {
                    "id", "server", "repository", "guid"});

            objectFieldsCache.Add(EnumQueryObjectType.ReplicationLog,
                new List<string>() {
                    "id", "owner", "date", "server", "repository", "package"});

            objectFieldsCache.Add(EnumQueryObjectType.Review,
                new List<string>() {
                    "id", "owner", "date", "title", "status", "assignee",
                    "targettype", "target"});

            objectFieldsCache.Add(EnumQueryObjectType.ReviewComment,
                new List<string>() {
                    "id", "owner", "date", "comment", "revisionid", "reviewid",
                    "location"});

            objectFieldsCache.Add(EnumQueryObjectType.SecuredPath,
                new List<string>() {
                    "id", "owner", "date", "path", "tag", "branches"});

            return objectFieldsCache;
        }

        /// <summary>
        /// Built once when the class is initialised and shared by all calls. GetJsonOutput hands
        /// these lists straight to the formatters, which only read them.
        /// </summary>
        readonly static Dictionary<EnumQueryObjectType, List<string>> mObjectFieldsCache =
            BuildObjectFieldsCache();

        /// <summary>
        /// The names every repository object supports. A formatter checks this list before its own
        /// switch, so any of these names is always served by FillRepObjectFields for those types.
        /// </summary>
        readonly static List<string> mObjectInRepFieldNames = new List<string>() {
            "id", "date", "comment", "owner", "guid"};

        /// <summary>
        /// Formats branch/review pairs into flat objects whose property names carry a "branch" or
        /// "review" prefix. It reuses the outer class's shared-field handling with that prefix.
        /// </summary>
        internal static class FindBranchWithReviewFormatter
        {
            internal static JArray GetJsonOutput(
                RepId repId, string seid, IList<BranchWithReview> branchesWithReviews, List<string> fields)
            {
                JArray result = new JArray();
                // The default list requests every branch field and most review fields. It includes
                // neither review target property.
                if (fields == null)
                    fields = new List<string>()
                    {
                        "branchid", "branchcomment", "branchdate", "branchowner", "branchname", "branchchangeset", "branchguid",
                        "reviewid", "reviewstatus", "reviewtitle", "reviewowner", "reviewassignee", "reviewguid"
                    };

                // As in the outer GetJsonOutput, one resolver gathers the branch owners, review
                // owners and assignees of every pair. It resolves them all after the loop.
                OwnerResolver ownerResolver = new OwnerResolver();

                foreach (BranchWithReview info in branchesWithReviews)
                    result.Add(FormaBranchWithReview(info, fields, ownerResolver));

                ownerResolver.Resolve();
                return result;
            }

            static JToken FormaBranchWithReview(BranchWithReview brw, List<string> fields, OwnerResolver ownerResolver)
            {
                JObject result = new JObject();
                // All branch properties are added before any review property, whatever order the
                // fields came in. For example, fields ["reviewid", "branchid"] still yield
                // branchid first.
                FillBranchObjectFields(brw.Branch, fields, ownerResolver, result);
                FillReviewObjectFields(brw.Review, fields, ownerResolver, result);
                return result;
            }

            static void FillBranchObjectFields(BranchInfo branch, List<string> fields, OwnerResolver ownerResolver, JObject result)
            {
                const string BRANCH_FIELD_PREFIX = "branch";
                foreach (string field in fields)
                {
                    // Only names with this prefix are taken here. "reviewid" is skipped in the
                    // branch pass and picked up by the review pass.
                    if (!field.StartsWith(BRANCH_FIELD_PREFIX))
                        continue;

                    // Strips the prefix so that the remainder can be matched against plain names;
                    // for example "branchname" becomes "name" and "branchguid" becomes "guid".
                    string fieldWithoutPrefix = field.Remove(0, BRANCH_FIELD_PREFIX.Length);
                    if (FindFormatter.mObjectInRepFieldNames.Contains(fieldWithoutPrefix))
                    {
                        // The prefix is passed back in, so the property is written under the
                        // caller's full name, such as "branchguid", not "guid".
                        FindFormatter.FillRepObjectFields(branch, fieldWithoutPrefix, BRANCH_FIELD_PREFIX, result, ownerResolver);
                        continue;
                    }

                    switch (fieldWithoutPrefix)
                    {
                        case "name":
                            result.Add(BRANCH_FIELD_PREFIX + "name", branch.Name);
                            break;
                        case "changeset":
                            result.Add(BRANCH_FIELD_PREFIX + "changeset", branch.Changeset);
                            break;
                    }
                }
            }

            static void FillReviewObjectFields(ReviewInfo review, List<string> fields, OwnerResolver ownerResolver, JObject result)
            {
                const string REVIEW_FIELD_PREFIX = "review";
                foreach (string field in fields)
                {
                    if (!field.StartsWith(REVIEW_FIELD_PREFIX))
                        continue;

                    // For example, "reviewstatus" becomes "status" and "reviewassignee" becomes
                    // "assignee".
                    string fieldWithoutPrefix = field.Remove(0, REVIEW_FIELD_PREFIX.Length);
                    if (FindFormatter.mObjectInRepFieldNames.Contains(fieldWithoutPrefix))
                    {
                        FindFormatter.FillRepObjectFields(review, fieldWithoutPrefix, REVIEW_FIELD_PREFIX, result, ownerResolver);
                        continue;
                    }

                    switch (fieldWithoutPrefix)
                    {
                        case "title":
                            result.Add(REVIEW_FIELD_PREFIX + "title", review.Title);
                            break;
                        case "status":
                            result.Add(REVIEW_FIELD_PREFIX + "status", review.StatusId);
                            break;
                        case "targettype":
                            result.Add(REVIEW_FIELD_PREFIX + "targettype", review.TargetType.ToString().ToLower());
                            break;
                        // This formatter uses "targetid" where FormatReview uses "target".
                        case "targetid":
                            result.Add(REVIEW_FIELD_PREFIX + "targetid", review.TargetId);
                            break;
                        case "assignee":
                            JProperty assigneeProp = new JProperty(REVIEW_FIELD_PREFIX + "assignee", null);
                            ownerResolver.AddOwnerToResolve(assigneeProp, review.Assignee);
                            result.Add(assigneeProp);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Collects placeholder properties together with the SEID whose name belongs in each one,
        /// then fills them all from one name lookup. Each placeholder is a distinct dictionary key,
        /// so registering the same JProperty twice throws ArgumentException.
        /// </summary>
        class OwnerResolver
        {
            internal void AddOwnerToResolve(JProperty ownerProp, SEID owner)
            {
                mOwnersToResolve.Add(ownerProp, owner);
            }

            /// <summary>
            /// Makes no lookup when nothing was registered. Otherwise every collected SEID is
            /// passed to SeidNameResolver in one call.
            /// </summary>
            internal void Resolve()
            {
                if (mOwnersToResolve.Count == 0)
                    return;

                SeidNameResolver resolver = new SeidNameResolver();

                Dictionary<SEID, string> ownerNames =
                    resolver.ResolveSeidNames(mOwnersToResolve.Values);

                foreach (KeyValuePair<JProperty, SEID> pair in mOwnersToResolve)
                {
                    // A null owner gets an empty string rather than a lookup.
                    if (pair.Value == null)
                    {
                        pair.Key.Value = string.Empty;
                        continue;
                    }

                    // The indexer throws KeyNotFoundException for any non-null SEID that the name
                    // lookup did not return.
                    pair.Key.Value = ownerNames[pair.Value];
                }
            }

            /// <summary>
            /// Keys are the placeholder properties and values are the SEIDs to resolve. The values
            /// may repeat when many objects share an owner.
            /// </summary>
            readonly Dictionary<JProperty, SEID> mOwnersToResolve =
                new Dictionary<JProperty, SEID>();
        }

        /// <summary>
        /// Fills revision "branch" placeholders with branch names by fetching every referenced
        /// branch in one query.
        /// </summary>
        class BranchResolver
        {
            internal BranchResolver(RepId repId, string seid)
            {
                mSeid = seid;
                mRepId = repId;
            }

            internal void AddBranchToResolve(JProperty ownerProp, long branchId)
            {
                mBranchesToResolve.Add(ownerProp, branchId);
            }

            /// <summary>
            /// Makes no query when no revision requested "branch".
            /// </summary>
            internal void Resolve()
            {
                if (mBranchesToResolve.Count == 0)
                    return;

                Dictionary<long, string> brNames =
                    GetBranchNames(mRepId, mBranchesToResolve.Values);

                foreach (KeyValuePair<JProperty, long> pair in mBranchesToResolve)
                {
                    string branchName;
                    // An id that the query did not return is written as an empty string rather
                    // than throwing.
                    if (brNames.TryGetValue(pair.Value, out branchName))
                        pair.Key.Value = branchName;
                    else
                        pair.Key.Value = string.Empty;
                }
            }

            /// <summary>
            /// Duplicate ids are removed first, so 100 revisions on 3 branches request only 3
            /// branches. The query runs through ExecuteServerTransactedCall.Run, and the map is
            /// built from the BranchInfo objects it returns.
            /// </summary>
            Dictionary<long, string> GetBranchNames(
                RepId repId,
                ICollection<long> brIds)
            {
                List<long> uniqueBranchIds = brIds.Distinct().ToList();

                List<BranchInfo> branchInfos = null;

                // The delegate assigns branchInfos, which is read only after Run returns.
                ExecuteServerTransactedCall.Run(delegate ()
                {
                    branchInfos = Codice.CM.Data.DataQueryFactory.Get().
                        GetBranchInfos(repId, uniqueBranchIds);
                });

                Dictionary<long, string> result = new Dictionary<long, string>();

                foreach (BranchInfo binfo in branchInfos)
                    result.Add(binfo.Id, binfo.Name);

                return result;
            }

            string mSeid;
            RepId mRepId;
            readonly Dictionary<JProperty, long> mBranchesToResolve =
                new Dictionary<JProperty, long>();
        }

        /// <summary>
        /// Fills revision "path" placeholders with the last known name of each item, fetched in one
        /// query for all distinct item ids.
        /// </summary>
        class ItemPathResolver
        {
            internal ItemPathResolver(RepId repId, string seid)
            {
                mSeid = seid;
                mRepId = repId;
            }

            internal void AddItemToResolve(JProperty ownerProp, long itemId)
            {
                mItemsToResolve.Add(ownerProp, itemId);
            }

            /// <summary>
            /// Makes no query when no revision requested "path".
            /// </summary>
            internal void Resolve()
            {
                if (mItemsToResolve.Count == 0)
                    return;

                Dictionary<long, string> itemNames =
                    GetLastItemNames(mRepId, mItemsToResolve.Values);

                // The indexer throws KeyNotFoundException for an item id that is missing from the
                // map.
                foreach (KeyValuePair<JProperty, long> pair in mItemsToResolve)
                    pair.Key.Value = itemNames[pair.Value];
            }

            /// <summary>
            /// Pairs each distinct id with the path at the same position in the returned array. For
            /// example, ids [7, 7, 9] become [7, 9], and itemPaths[0] is stored for 7 and
            /// itemPaths[1] for 9. This relies on the query returning one path per id, in the order
            /// given; a shorter array throws IndexOutOfRangeException in the loop.
            /// </summary>
            Dictionary<long, string> GetLastItemNames(
                RepId repId,
                ICollection<long> itemIds)
            {
                List<long> uniqueItemIds = itemIds.Distinct().ToList();

                string[] itemPaths = null;
                ExecuteServerTransactedCall.Run(delegate ()
                {
                    itemPaths = Codice.CM.Data.DataQueryFactory.Get().GetLastItemNames(repId, uniqueItemIds.ToArray());
                });

                Dictionary<long, string> result = new Dictionary<long, string>();

                for (int i = 0; i < uniqueItemIds.Count; i++)
                    result.Add(uniqueItemIds[i], itemPaths[i]);

                return result;
            }

            string mSeid;
            RepId mRepId;
            readonly Dictionary<JProperty, long> mItemsToResolve =
                new Dictionary<JProperty, long>();
        }
    }
}
