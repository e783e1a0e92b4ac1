/*
 * Builds Query objects for the server's simple query call. BuildQuery sets the object type and a
 * lowercase object name, and the other builders attach Conditions made of Predicates, used alone
 * or joined with AND. Only the object types listed in IsValidQueryObjectType produce a query. Any
 * other type gives null, which the date-interval builder passes on and ObjectFinder.FindObjects
 * turns into an empty result. Each predicate carries a field name, an operator string, a value and
 * the attribute type the server uses to read the field.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public static class QueryBuilder
    {
        /// <summary>
        /// Filters on the object's own Date attribute.
        /// </summary>
        public static Query BuildDateIntervalQuery(
            EnumQueryObjectType objectType,
            DateTime? start,
            DateTime? end)
        {
            return BuildDateIntervalQuerySelectingObject(
                objectType, start, end, EnumQueryAttributeType.Date);
        }

        /// <summary>
        /// targetObject names the date attribute being compared. With only start given, Conditions
        /// is the single predicate date &gt;= start. With both given, it is an AND condition. With
        /// neither, the query has no conditions and matches every object of the type.
        /// </summary>
        public static Query BuildDateIntervalQuerySelectingObject(
            EnumQueryObjectType objectType,
            DateTime? start,
            DateTime? end,
            EnumQueryAttributeType targetObject)
        {
            Query query = BuildQuery(objectType);

            // Unsupported types stop here, before any predicate is built.
            if (query == null)
                return null;

            Predicate startDatePredicate = BuildDatePredicate(
                targetObject, start, ">=");
            Predicate endDatePredicate = BuildDatePredicate(
                targetObject, end, "<=");

            // Conditions = Date >= 'start_date' AND Date <= 'end_date

            if (startDatePredicate == null && endDatePredicate == null)
                return query;

            if (startDatePredicate != null && endDatePredicate != null)
            {
                query.Conditions = BuildAndCondition(startDatePredicate, endDatePredicate);
                return query;
            }

            if (startDatePredicate == null)
                query.Conditions = endDatePredicate;
            else
                query.Conditions = startDatePredicate;

            return query;
        }

        /// <summary>
        /// With All no conditions are set. Any other filter compares against the caller's SEID Data
        /// string.
        /// </summary>
        public static Query BuildCodeReviewQuery(CodeReviewFilter filter, SEID currentUserSeid)
        {
            Query query = BuildQuery(EnumQueryObjectType.Review);

            if (filter == CodeReviewFilter.All)
                return query;

            query.Conditions = BuildCodeReviewFilterPredicate(filter, currentUserSeid.Data);
            return query;
        }

        public static Query BuildCodeReviewByIdQuery(int reviewId)
        {
            Query query = BuildQuery(EnumQueryObjectType.Review);

            // BuildQuery does not return null for Review, so Conditions can be set directly.
            query.Conditions = BuildPredicate(
                "id", "=", EnumQueryAttributeType.Id, reviewId);

            return query;
        }

        public static Query BuildCodeReviewCommentsQuery(int reviewId)
        {
            Query query = BuildQuery(EnumQueryObjectType.ReviewComment);

            query.Conditions = BuildPredicate(
                "review", "=", EnumQueryAttributeType.CommentReviewId, reviewId);

            return query;
        }

        public static Query BuildCodeReviewCommentByIdQuery(int commentId)
        {
            Query query = BuildQuery(EnumQueryObjectType.ReviewComment);

            query.Conditions = BuildPredicate(
                "id", "=", EnumQueryAttributeType.Id, commentId);

            return query;
        }

        public static Query BuildChangesetIdQuery(int changesetId)
        {
            Query query = BuildQuery(EnumQueryObjectType.Changeset);

            query.Conditions = BuildPredicate(
                "changesetid",
                "=",
                EnumQueryAttributeType.ChangesetId,
                changesetId);

            return query;
        }

        /// <summary>
        /// isDeleted selects removal records instead of move records, and both are filtered by item
        /// id.
        /// </summary>
        public static Query BuildHistoryItemIdQuery(long itemId, bool isDeleted)
        {
            Query query = BuildQuery(
                isDeleted ?
                    EnumQueryObjectType.RemovedRealization :
                    EnumQueryObjectType.MoveRealization);

            query.Conditions = BuildPredicate(
                "itemid",
                "=",
                EnumQueryAttributeType.RevisionItemId,
                itemId);

            return query;
        }

        /// <summary>
        /// ObjectName is the enum name in lower case, for example Marker gives "marker" and
        /// ReviewComment gives "reviewcomment".
        /// </summary>
        public static Query BuildQuery(EnumQueryObjectType objectType)
        {
            if (!IsValidQueryObjectType(objectType))
                return null;

            Query result = new Query();
            result.ObjectType = objectType;
            result.ObjectName = objectType.ToString().ToLowerInvariant();
            return result;
        }

        /// <summary>
        /// Revision is not among these types, so BuildQuery returns null for it.
        /// </summary>
        public static bool IsValidQueryObjectType(EnumQueryObjectType objectType)
        {
            return
                objectType == EnumQueryObjectType.Marker ||
                objectType == EnumQueryObjectType.Branch ||
                objectType == EnumQueryObjectType.Changeset ||
                objectType == EnumQueryObjectType.RemovedRealization ||
                objectType == EnumQueryObjectType.MoveRealization ||
                objectType == EnumQueryObjectType.Review ||
                objectType == EnumQueryObjectType.ReviewComment;
        }

        /// <summary>
        /// A missing date puts no bound on that side, which is signalled by a null predicate.
        /// </summary>
        static Predicate BuildDatePredicate(
            EnumQueryAttributeType targetObject,
            DateTime? date,
            string op)
        {
            if (!date.HasValue)
                return null;

            return BuildPredicate("date", op, targetObject, date.Value);
        }

        /// <summary>
        /// Compares the name attribute chosen by GetNameFieldType with the given string.
        /// </summary>
        static Predicate BuildNameEqualsPredicate(string name, NameType nameType)
        {
            return BuildPredicate(
                "name", "=", GetNameFieldType(nameType), name);
        }

        static GenericCondition BuildCodeReviewFilterPredicate(
            CodeReviewFilter filter,
            string currentUserSeid)
        {
            // CreatedByMe matches the owner only and AllPending matches the status alone. Every
            // other filter value falls to assigned-to-me and still pending. BuildCodeReviewQuery
            // handles All before this switch is reached.
            switch (filter)
            {
                case CodeReviewFilter.CreatedByMe:
                    return BuildCreatedByMeCondition(currentUserSeid);
                case CodeReviewFilter.AllPending:
                    return BuildPendingCondition();
                default:
                    return BuildAssignedToMeCondition(currentUserSeid);
            }
        }

        /// <summary>
        /// Requires both that the assignee equals the current user and that the status predicate
        /// holds.
        /// </summary>
        static GenericCondition BuildAssignedToMeCondition(string currentUserSeid)
        {
            Predicate assignedToMe = new Predicate(
                "assignee", "=", currentUserSeid, null);
            assignedToMe.FieldType = EnumQueryAttributeType.ReviewAssignee;
            return BuildAndCondition(assignedToMe, BuildPendingCondition());
        }

        static GenericCondition BuildCreatedByMeCondition(string currentUserSeid)
        {
            Predicate createdByMe = new Predicate(
                "owner", "=", currentUserSeid, null);
            createdByMe.FieldType = EnumQueryAttributeType.Owner;
            return createdByMe;
        }

        static Predicate BuildPendingCondition()
        {
            Predicate isPending = new Predicate(
                "status", "=", 0, null);
            isPending.FieldType = EnumQueryAttributeType.ReviewStatus;
            return isPending;
        }

        static Predicate BuildPredicate(
            string name, string op, EnumQueryAttributeType type, object value)
        {
            Predicate result = new Predicate(name, op, value, null);
            result.FieldType = type;
            return result;
        }

        /// <summary>
        /// Returns -1 for a null or empty parent name and the name itself otherwise, which is why
        /// the return type is object.
        /// </summary>
        static object GetParentValue(string parentBranchName)
        {
            if (string.IsNullOrEmpty(parentBranchName))
                return -1;

            return parentBranchName;
        }

        /// <summary>
        /// Labels use the marker-name attribute. Any value other than the two named cases maps to
        /// the user-name attribute.
        /// </summary>
        static EnumQueryAttributeType GetNameFieldType(NameType nameType)
        {
            switch (nameType)
            {
                case NameType.BranchName:
                    return EnumQueryAttributeType.BranchName;
                case NameType.LabelName:
                    return EnumQueryAttributeType.MarkerName;
                default:
                    return EnumQueryAttributeType.UserName;
            }
        }

        /// <summary>
        /// The two predicates go into Conditions in order, with a single "AND" in Operators between
        /// them.
        /// </summary>
        static Condition BuildAndCondition(Predicate firstPredicate, Predicate secondPredicate)
        {
            Condition result = new Condition();
            result.Conditions.Add(firstPredicate);
            result.Conditions.Add(secondPredicate);
            result.Operators.Add("AND");
            return result;
        }

        /// <summary>
        /// Splits a full branch name at its last slash. "/main/task" gives Parent "/main" and Name
        /// "task". "/main" gives an empty Parent and Name "main". A name with no slash leaves
        /// Parent null.
        /// </summary>
        class BranchSpec
        {
            internal BranchSpec(string fullBranchName)
            {
                int lastSlashIndex = fullBranchName.LastIndexOf('/');

                if (lastSlashIndex == -1)
                {
                    Name = fullBranchName;
                    Parent = null;
                    return;
                }

                Parent = fullBranchName.Remove(lastSlashIndex);
                Name = fullBranchName.Substring(lastSlashIndex + 1);
            }

            internal readonly string Name;
            internal readonly string Parent;
        }

        enum NameType
        {
            BranchName,
            LabelName
        }
    }
}
