/*
 * Validates and normalizes the values of parsed find-query predicates. Each value's runtime type
 * is checked against the attribute it is compared with, and when a conversion applies the result
 * is stored in PredicateValue.SolvedValue. CheckAttribute covers attributes that need no
 * repository lookup, such as numbers, strings, GUIDs, dates, booleans, keyword lists and users.
 * ResolveAtributteForRepository turns branch, revision, item, link, attribute and object specs
 * into numeric ids through the injected ISpecGenerator and IObjectSpecResolver. Failures throw
 * CmException with a message key, the offending value, the field name, the full query and the
 * expected form. Some cases also rewrite pred.FieldType, so the caller's predicate comes back
 * changed.
 */
using System;
using System.Globalization;
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Common
{
    public static class AttributeChecker
    {
        /// <summary>
        /// Returns nothing and signals failure only by throwing. SolvedValue is written only by the
        /// converting helpers, while CheckLong and CheckString leave it as it was. SEIDNameResolver
        /// is used only by the user-related cases, and customDateFormat only by the date cases.
        /// FieldType values not listed fall through untouched.
        /// </summary>
        public static void CheckAttribute(
            Predicate pred,
            PredicateValue val,
            string stringQuery,
            ISeidResolver SEIDNameResolver,
            string customDateFormat
        )
        {
            switch (pred.FieldType)
            {
                case EnumQueryAttributeType.Id:
                case EnumQueryAttributeType.ObjReplicationSourceId:
                case EnumQueryAttributeType.ObjReplicationLogId:
                case EnumQueryAttributeType.RevisionSize:
                case EnumQueryAttributeType.RevisionChangeset:
                case EnumQueryAttributeType.RevisionItemId:
                case EnumQueryAttributeType.MarkerChangeset:
                case EnumQueryAttributeType.MergeSrcChangeset:
                case EnumQueryAttributeType.MergeDstChangeset:
                case EnumQueryAttributeType.ChangesetId:
                case EnumQueryAttributeType.MoveSrcChangeset:
                case EnumQueryAttributeType.MoveDstChangeset:
                case EnumQueryAttributeType.SourceId:
                case EnumQueryAttributeType.ReplicationLogId:
                case EnumQueryAttributeType.RevisionShelve:
                    // The value must already be a boxed long. No conversion happens here, so
                    // SolvedValue is not set.
                    CheckLong(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.RevisionWokspaceCheckoutId:
                    // The workspace checkout id arrives as text and is converted to a Guid.
                    CheckGuid(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ObjReplicationSourceServer:
                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    CheckString(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.Comment:
                case EnumQueryAttributeType.AttributeValueCommon:
                case EnumQueryAttributeType.MarkerName:
                case EnumQueryAttributeType.BranchName:
                case EnumQueryAttributeType.AttributeEntityName:
                case EnumQueryAttributeType.AttributeEntityValue:
                case EnumQueryAttributeType.AttributeValue:
                case EnumQueryAttributeType.LinkEntityName:
                case EnumQueryAttributeType.UserCode:
                case EnumQueryAttributeType.SourceServer:
                case EnumQueryAttributeType.SourceRepository:
                    CheckString(pred.FieldName, val, stringQuery);
                    break;
                // BranchChangesets is validated as a date, like the other date attributes.
                case EnumQueryAttributeType.Date:
                case EnumQueryAttributeType.ObjReplicationSourceDate:
                case EnumQueryAttributeType.BranchChangesets:
                case EnumQueryAttributeType.ReplicationLogDate:
                    CheckDate(pred.FieldName, val, stringQuery, customDateFormat);
                    break;
                case EnumQueryAttributeType.RevisionReturnParent:
                case EnumQueryAttributeType.RevisionArchived:
                case EnumQueryAttributeType.UserGroup:
                case EnumQueryAttributeType.UserActive:
                case EnumQueryAttributeType.ChangesetOnlyWithRevisions:
                case EnumQueryAttributeType.ChangesetReturnParent:
                case EnumQueryAttributeType.ReplicationLogPackage:
                    // Yes/no style text is normalized to "T" or "F" in SolvedValue.
                    CheckBoolean(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.RevisionType:
                    CheckAndResolveRevisionType(pred.FieldName, val, stringQuery);
                    break;
                // Owner names, and the keyword ME, resolve to the user's SEID data.
                case EnumQueryAttributeType.Owner:
                case EnumQueryAttributeType.ReplicationLogOwner:
                    CheckAndResolveOwner(
                        pred.FieldName, val, stringQuery, SEIDNameResolver);
                    break;
                case EnumQueryAttributeType.UserName:
                    // Convert it to codeName - allow user.name=X query
                    pred.FieldType = EnumQueryAttributeType.UserCode;
                    CheckAndResolveOwner(
                        pred.FieldName, val, stringQuery, SEIDNameResolver);
                    break;
                // Assignees resolve exactly like owners.
                case EnumQueryAttributeType.ReviewAssignee:
                    CheckAndResolveOwner(pred.FieldName, val, stringQuery, SEIDNameResolver);
                    break;
                case EnumQueryAttributeType.ReviewTargetType:
                    CheckAndResolveReviewTargetType(
                        pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ReviewStatus:
                    CheckAndResolveReviewStatus(
                        pred.FieldName, val, stringQuery);
                    break;
                // With "=", shelve 5 is rewritten to a ChangesetId predicate whose SolvedValue is
                // -5. Any other operator keeps the positive value and only checks that it is a
                // long.
                case EnumQueryAttributeType.ShelveId:
                    //NOTE: if key is ChangesetId. The ChangesetId resolution does not
                    //      depend on the repository.
                    if (pred.Operator == "=")
                    {
                        pred.FieldType = EnumQueryAttributeType.ChangesetId;
                        CheckAndResolveShelveId(
                            pred.FieldName, val, stringQuery);
                    }
                    else
                        CheckLong(pred.FieldName, val, stringQuery);
                    break;
                // The comment type keyword becomes the integer value of CodeReviewCommentType.
                case EnumQueryAttributeType.CommentType:
                    CheckAndResolveReviewCommentType(
                        pred.FieldName, val, stringQuery);
                    break;
            }
        }

        /// <summary>
        /// Returns false only when a spec string parses but the resolver reports id -1, so the
        /// object is not in this repository. In every other non-throwing case it returns true,
        /// including all no-op and unlisted field types. A spec that cannot be parsed throws
        /// instead of returning false. ReviewTarget either throws or returns true.
        /// </summary>
        public static bool ResolveAtributteForRepository(
            Predicate pred,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            switch (pred.FieldType)
            {
                // These branch-valued attributes accept either a numeric id or a branch spec
                // string.
                case EnumQueryAttributeType.RevisionBranch:
                case EnumQueryAttributeType.MarkerBranch:
                case EnumQueryAttributeType.BranchParent:
                case EnumQueryAttributeType.MergeSrcBranch:
                case EnumQueryAttributeType.MergeDstBranch:
                case EnumQueryAttributeType.ChangesetBranch:
                case EnumQueryAttributeType.MoveSrcBranch:
                case EnumQueryAttributeType.MoveDstBranch:
                case EnumQueryAttributeType.ReplicationLogBranch:
                    return CheckAndResolveBranch(
                        pred.FieldName, val, stringQuery, specGen, specResolver);
                // These revision-valued attributes accept either a numeric id or a revision spec
                // string.
                case EnumQueryAttributeType.RevisionParent:
                case EnumQueryAttributeType.MergeSrcRev:
                case EnumQueryAttributeType.MergeDstRev:
                case EnumQueryAttributeType.MoveSrcDirRev:
                case EnumQueryAttributeType.MoveDstDirRev:
                    return CheckAndResolveRevision(
                        pred.FieldName, val, stringQuery, specGen, specResolver);
                case EnumQueryAttributeType.RevisionItem:
                    return CheckAndResolveItem(
                        pred.FieldName, val, stringQuery, specGen, specResolver);
                case EnumQueryAttributeType.LinkType:
                    return CheckAndResolveLink(
                        pred.FieldName, val, stringQuery, specGen, specResolver);
                case EnumQueryAttributeType.AttributeTypeCommon:
                case EnumQueryAttributeType.AttributeType:
                    return CheckAndResolveAttribute(
                        pred.FieldName, val, stringQuery, specGen, specResolver);
                // Any spec that yields a RepObjectSpec is accepted here, not just one kind of
                // object.
                case EnumQueryAttributeType.AttributeEntitySource:
                case EnumQueryAttributeType.AttributeSrcObj:
                case EnumQueryAttributeType.LinkEntitySource:
                case EnumQueryAttributeType.LinkEntityDestination:
                case EnumQueryAttributeType.LinkSrcObj:
                case EnumQueryAttributeType.LinkDstObj:
                    return CheckAndResolveObjectSpec(
                        pred.FieldName, val, stringQuery, specGen, specResolver);
                // This case does not use the found/not-found result. A missing target throws
                // inside the helper, so it reaches return true only on success.
                case EnumQueryAttributeType.ReviewTarget:
                    CheckAndResolveReviewTargetObjectSpec(
                        pred.FieldName, val, stringQuery, specGen, specResolver);
                    return true;
                // These types need no repository lookup and simply reach the final return true.
                // Listing them behaves the same as leaving them out.
                case EnumQueryAttributeType.Guid:
                case EnumQueryAttributeType.RevisionWokspaceCheckoutId:
                case EnumQueryAttributeType.RevisionReturnParent:
                case EnumQueryAttributeType.RevisionArchived:
                case EnumQueryAttributeType.Date:
                case EnumQueryAttributeType.Id:
                case EnumQueryAttributeType.Comment:
                case EnumQueryAttributeType.RevisionSize:
                case EnumQueryAttributeType.RevisionType:
                case EnumQueryAttributeType.RevisionChangeset:
                case EnumQueryAttributeType.Owner:
                case EnumQueryAttributeType.RevisionLast:
                case EnumQueryAttributeType.RevisionShelve:
                case EnumQueryAttributeType.MarkerName:
                case EnumQueryAttributeType.BranchName:
                case EnumQueryAttributeType.AttributeEntityName:
                case EnumQueryAttributeType.AttributeEntityValue:
                case EnumQueryAttributeType.AttributeValue:
                case EnumQueryAttributeType.AttributeValueCommon:
                case EnumQueryAttributeType.LinkEntityName:
                case EnumQueryAttributeType.UserGroup:
                case EnumQueryAttributeType.UserName:
                case EnumQueryAttributeType.UserCode:
                case EnumQueryAttributeType.UserActive:
                case EnumQueryAttributeType.ChangesetOnlyWithRevisions:
                case EnumQueryAttributeType.ChangesetReturnParent:
                case EnumQueryAttributeType.MergeSrcChangeset:
                case EnumQueryAttributeType.MergeDstChangeset:
                case EnumQueryAttributeType.ChangesetId:
                case EnumQueryAttributeType.ChangesetParent:
                case EnumQueryAttributeType.MoveSrcChangeset:
                case EnumQueryAttributeType.MoveDstChangeset:
                case EnumQueryAttributeType.SourceServer:
                case EnumQueryAttributeType.SourceRepository:
                case EnumQueryAttributeType.SourceId:
                case EnumQueryAttributeType.ObjReplicationLogId:
                case EnumQueryAttributeType.ReplicationLogId:
                case EnumQueryAttributeType.ObjReplicationSourceServer:
                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                case EnumQueryAttributeType.ObjReplicationSourceId:
                case EnumQueryAttributeType.ObjReplicationSourceDate:
                case EnumQueryAttributeType.BranchChangesets:
                case EnumQueryAttributeType.ReplicationLogDate:
                case EnumQueryAttributeType.ReplicationLogOwner:
                case EnumQueryAttributeType.ReplicationLogPackage:
                case EnumQueryAttributeType.ReviewTitle:
                case EnumQueryAttributeType.ReviewTargetId:
                case EnumQueryAttributeType.ReviewAssignee:
                case EnumQueryAttributeType.ReviewTargetType:
                case EnumQueryAttributeType.ReviewStatus:
                case EnumQueryAttributeType.CommentType:
                    break;
            }

            return true;
        }

        /// <summary>
        /// The check is on the boxed type, so a boxed int or a numeric string fails with "integer"
        /// as the expected form.
        /// </summary>
        static void CheckLong(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is long))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "integer");
        }

        static void CheckString(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "string");
        }

        /// <summary>
        /// Checks for a string first, then parses it. Any Guid constructor exception, from a bad
        /// format or a bad length, is rethrown as the same FIND_ATTR_TYPE_WRONG error with "guid"
        /// as the expected form.
        /// </summary>
        static void CheckGuid(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "guid");
            try
            {
                val.SolvedValue = new Guid((string)val.QueryValue);
            }
            catch (Exception)
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "guid");
            }
        }

        /// <summary>
        /// Date keywords are tried before any parsing, so "yesterday" never reaches DateTime.Parse.
        /// A custom format is parsed exactly with the invariant culture. Otherwise DateTime.Parse
        /// uses the current culture. Only FormatException is wrapped, and other exceptions
        /// propagate as they are.
        /// </summary>
        static void CheckDate(string name, PredicateValue val, string stringQuery, string customDateFormat)
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "date");
            try
            {
                // Keyword results are stored as DateConstants returns them, without the UTC
                // conversion applied to parsed dates.
                if (DateConstants.IsDateConstant((string)val.QueryValue))
                {
                    val.SolvedValue = DateConstants.TranlateDateConstant((string)val.QueryValue);
                }
                else
                {
                    DateTime parsedDate;

                    if (!string.IsNullOrEmpty(customDateFormat))
                        parsedDate = DateTime.ParseExact((string)val.QueryValue, customDateFormat, CultureInfo.InvariantCulture);
                    else
                        parsedDate = DateTime.Parse((string)val.QueryValue);

                    // Parsed dates are stored in UTC.
                    val.SolvedValue = parsedDate.ToUniversalTime();
                }
            }
            catch (FormatException e)
            {
                throw new CmException(
                    e, "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "date");
            }
        }

        static void CheckBoolean(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "string");

            // Comparison ignores case, so "YES" and "Y" both give "T".
            string boolValue = ((string)val.QueryValue).ToLowerInvariant();
            if (boolValue == "t" || boolValue == "true" || boolValue == "y" || boolValue == "yes")
            {
                val.SolvedValue = "T";
            }
            else if (boolValue == "f" || boolValue == "false" || boolValue == "n" || boolValue == "no")
            {
                val.SolvedValue = "F";
            }
            else
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG_VALUE", val.QueryValue, name,
                    stringQuery, "true, false");
            }
        }

        static void CheckAndResolveShelveId(
            string name, PredicateValue val, string stringQuery
        )
        {
            // Checks that QueryValue is of type long
            CheckLong(name, val, stringQuery);

            // The negation relies on CheckLong having confirmed a long. Example: 12 becomes -12.
            val.SolvedValue = -(long)val.QueryValue;
        }

        /// <summary>
        /// Same pattern as the Link, Attribute, Revision and Item resolvers. A long is taken as the
        /// id directly. Otherwise the string is parsed into a spec, and a null spec throws
        /// INCORRECTSPEC. An id of -1 returns false and leaves SolvedValue unset.
        /// </summary>
        static bool CheckAndResolveBranch(
            string name,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            // The cast below is valid only because a false result here guarantees the value is a
            // string.
            if (CheckAndResolveObject(name, val, stringQuery))
                return true;

            string query = (string)val.QueryValue;

            BranchSpec spec = specGen.GenBranchSpec(query);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", query);

            long id = specResolver.GetObjectId(spec);
            if (id == -1)
                return false;

            val.SolvedValue = id;
            return true;
        }

        static bool CheckAndResolveLink(
            string name,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return true;

            string query = (string)val.QueryValue;

            LinkEntitySpec spec = specGen.GenLinkEntitySpec(query);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", query);

            long id = specResolver.GetObjectId(spec);
            if (id == -1)
                return false;

            val.SolvedValue = id;
            return true;
        }

        static bool CheckAndResolveAttribute(
            string name,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return true;

            string query = (string)val.QueryValue;

            AttributeSpec spec = specGen.GenAttributeSpec(query);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", query);

            long id = specResolver.GetObjectId(spec);
            if (id == -1)
                return false;

            val.SolvedValue = id;
            return true;
        }

        /// <summary>
        /// Uses the generic GetObjectSpec. A null spec, or one that is not a RepObjectSpec, fails
        /// the type test and throws INCORRECTSPEC.
        /// </summary>
        static bool CheckAndResolveObjectSpec(
            string name,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return true;

            ObjectSpec spec = specGen.GetObjectSpec((string)val.QueryValue);
            if (!(spec is RepObjectSpec))
                throw new CmException("INCORRECTSPEC", val.QueryValue);

            long id = specResolver.GetObjectId(spec);
            if (id == -1)
                return false;

            val.SolvedValue = id;
            return true;
        }

        /// <summary>
        /// Unlike the other resolvers, this one throws when the object is not found instead of
        /// returning false. Changeset targets store the changeset number, not the object id. Branch
        /// targets store the object id.
        /// </summary>
        static void CheckAndResolveReviewTargetObjectSpec(
            string name,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            ObjectSpec spec = specGen.GetObjectSpec((string)val.QueryValue);
            if (!(spec is ChangesetSpec) && !(spec is BranchSpec))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG_VALUE", val.QueryValue, name,
                        stringQuery, "<branch spec>, <changeset spec>");

            long id = specResolver.GetObjectId(spec);
            if (id == -1)
                throw new CmException("SOT_SPEC_DOES_NOT_EXIST", val.QueryValue);

            if (spec is ChangesetSpec)
                val.SolvedValue = (spec as ChangesetSpec).csNumber;
            else
                val.SolvedValue = id;
        }

        static bool CheckAndResolveRevision(
            string name,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return true;

            string query = (string)val.QueryValue;

            BaseRevSpec spec = specGen.GenRevSpec(query);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", query);

            long id = specResolver.GetObjectId(spec);
            if (id == -1)
                return false;

            val.SolvedValue = id;
            return true;
        }

        static bool CheckAndResolveItem(
            string name,
            PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver
        )
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return true;

            string query = (string)val.QueryValue;

            ItemSpec spec = specGen.GenItemSpec(query);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", query);

            long id = specResolver.GetObjectId(spec);
            if (id == -1)
                return false;

            val.SolvedValue = id;
            return true;
        }

        /// <summary>
        /// Returns true for a long and copies it to SolvedValue. Returns false for a string, which
        /// the caller must then parse. Throws for any other type, including null.
        /// </summary>
        static bool CheckAndResolveObject(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string) && !(val.QueryValue is long))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "string or integer");

            if (val.QueryValue is long)
            {
                val.SolvedValue = (long)val.QueryValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The keywords ignore case and map to fixed codes: dir is 0, txt is 1 and bin is 2.
        /// </summary>
        static void CheckAndResolveRevisionType(
            string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "string");

            switch (((string)val.QueryValue).ToLowerInvariant())
            {
                case "bin":
                    val.SolvedValue = 2;
                    break;
                case "txt":
                    val.SolvedValue = 1;
                    break;
                case "dir":
                    val.SolvedValue = 0;
                    break;
                default:
                    throw new CmException(
                        "FIND_ATTR_TYPE_WRONG_VALUE", val.QueryValue, name,
                        stringQuery, "bin, txt, dir");
            }
        }

        /// <summary>
        /// "ME" in any case resolves to the current user, so a user actually named "me" cannot be
        /// looked up by name here. An unknown name, reported as null by the resolver, throws
        /// NO_SUCH_USER.
        /// </summary>
        static void CheckAndResolveOwner(
            string name, PredicateValue val, string stringQuery,
            ISeidResolver seidNameResolver
        )
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "string");

            string valueStr = (string)val.QueryValue;

            if (valueStr.Equals("ME", StringComparison.InvariantCultureIgnoreCase))
            {
                val.SolvedValue = seidNameResolver.GetCurrentUser().Data;
                return;
            }

            SEID userSEID = seidNameResolver.GetSEIDFromName(valueStr);
            if (userSEID == null)
                throw new CmException("NO_SUCH_USER", valueStr);

            val.SolvedValue = userSEID.Data;
        }

        /// <summary>
        /// The keywords ignore case and map to fixed codes: branch is 1 and changeset is 15.
        /// </summary>
        static void CheckAndResolveReviewTargetType(
            string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "string");

            switch (((string)val.QueryValue).ToLowerInvariant())
            {
                case "branch":
                    val.SolvedValue = 1;
                    break;
                case "changeset":
                    val.SolvedValue = 15;
                    break;
                default:
                    throw new CmException(
                        "FIND_ATTR_TYPE_WRONG_VALUE", val.QueryValue, name,
                        stringQuery, "branch, changeset");
            }
        }

        /// <summary>
        /// A value that is neither an int nor a string returns without setting SolvedValue and
        /// without throwing. A string is trimmed and then matched against either the localized
        /// status label, ignoring case, or its number. Example: " 1 " trims to "1", fails to match
        /// 0, matches 1, and stores 1.
        /// </summary>
        static void CheckAndResolveReviewStatus(
            string name, PredicateValue val, string stringQuery)
        {
            // Already resolved in a case like "not review.status = 'Reviewed'", "not" will resolve.
            if (val.QueryValue is int)
                return;

            if (!(val.QueryValue is string))
                return;

            string userStatusString = ((string)val.QueryValue).Trim();

            string underReviewString = Localization.GetString(
                "REVIEW_STATUS_UNDER_REVIEW");
            string reviewedString = Localization.GetString(
                "REVIEW_STATUS_REVIEWED");
            string reworkRequiredString = Localization.GetString(
                "REVIEW_STATUS_REWORK_REQUIRED");

            if (MatchReviewStatus(userStatusString, underReviewString, 0))
            {
                val.SolvedValue = 0;
            }
            else if (MatchReviewStatus(userStatusString, reviewedString, 1))
            {
                val.SolvedValue = 1;
            }
            else if (MatchReviewStatus(userStatusString, reworkRequiredString, 2))
            {
                val.SolvedValue = 2;
            }
            else
            {
                // The message lists the localized labels for the current language together with
                // their numeric equivalents.
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG_VALUE", val.QueryValue, name,
                    stringQuery, string.Format(
                        "{0}, {1}, {2} (or 0, 1, 2)",
                        underReviewString, reviewedString, reworkRequiredString));
            }
        }

        /// <summary>
        /// On failure, the message lists every CodeReviewCommentType name, separated by ", ".
        /// </summary>
        static void CheckAndResolveReviewCommentType(
            string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG", val.QueryValue, name,
                    stringQuery, "string");

            // Case is ignored. Enum.Parse also accepts numeric text, so a digit string is
            // converted to the enum type as well.
            if (TryParseCodeReviewCommentType(
                (string)val.QueryValue, true, out CodeReviewCommentType type))
            {
                val.SolvedValue = (int)type;
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                foreach (CodeReviewCommentType t in
                         Enum.GetValues(typeof(CodeReviewCommentType)))
                {
                    builder.AppendFormat("{0}, ", t);
                }
                // Drops the trailing ", " left by the loop.
                builder.Remove(builder.Length - 2, 2);
                throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE",
                    val.QueryValue, name, stringQuery, builder);
            }
        }

        /// <summary>
        /// Wraps Enum.Parse. Any exception, for example from a null, empty or unknown name, is
        /// swallowed and reported as false. On failure, type is left as Comment.
        /// </summary>
        static bool TryParseCodeReviewCommentType(string queryValue,
                                                  bool ignoreCase,
                                                  out CodeReviewCommentType type)
        {
            type = CodeReviewCommentType.Comment;

            try
            {
                type = (CodeReviewCommentType)Enum.Parse(
                    typeof(CodeReviewCommentType), queryValue, ignoreCase);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// The numeric form is compared ordinally against the exact digits, so "01" does not match
        /// 1. The label form is compared ignoring case under the invariant culture.
        /// </summary>
        static bool MatchReviewStatus(
            string userStatusString, string statusString, int statusNumber)
        {
            return userStatusString.Equals(statusNumber.ToString()) ||
                string.Compare(userStatusString, statusString,
                    StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// GetSEIDFromName returns null for unknown users, and CheckAndResolveOwner treats that as
        /// NO_SUCH_USER.
        /// </summary>
        public interface ISeidResolver
        {
            SEID GetCurrentUser();
            SEID GetSEIDFromName(string userName);
        }

        /// <summary>
        /// Every caller here treats -1 as "object not found in this repository".
        /// </summary>
        public interface IObjectSpecResolver
        {
            long GetObjectId(ObjectSpec spec);
        }

        /// <summary>
        /// Each Gen method is expected to return null for text it cannot parse, which callers turn
        /// into INCORRECTSPEC. GetObjectSpec's result is checked by type instead.
        /// </summary>
        public interface ISpecGenerator
        {
            BranchSpec GenBranchSpec(string spec);
            LinkEntitySpec GenLinkEntitySpec(string spec);
            AttributeSpec GenAttributeSpec(string spec);
            ObjectSpec GetObjectSpec(string spec);
            BaseRevSpec GenRevSpec(string spec);
            ItemSpec GenItemSpec(string spec);
        }

    }
}
