/*
 * Turns a MergeActivity into the daily merge report view model: a graph of merges per day and one
 * report line per merge. Each report entry is mapped by its type string to a display field with
 * text, link and severity. A line's status is Failed if any of its fields has Danger severity.
 * Long texts are cut to a fixed display length, with the full text kept alongside. The nested
 * comparer orders entries by a fixed type rank, then by their position in the source list.
 */
using System;
using System.Collections.Generic;

using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    public static partial class MergeReportModelBuilder
    {
        public static DailyMergeReportModel BuildModel(MergeActivity mergeActivity)
        {
            DailyMergeReportModel result = new DailyMergeReportModel();
            result.GraphModel = BuildGraphModel(mergeActivity.LastDays);
            result.ReportLines = BuildReportLines(mergeActivity.Merges);

            return result;
        }

        /// <summary>
        /// Fills two parallel lists, labels and counts, with the same length and order as lastDays,
        /// so index i in each refers to the same day.
        /// </summary>
        static DailyMergeReportGraphModel BuildGraphModel(List<MergeActivity.Day> lastDays)
        {
            List<string> weekDays = new List<string>(lastDays.Count);
            List<int> merges = new List<int>(lastDays.Count);

            foreach (MergeActivity.Day lastDay in lastDays)
            {
                weekDays.Add(GetWeekDayName(lastDay, lastDays.Count));
                merges.Add(lastDay.Merges);
            }

            return new DailyMergeReportGraphModel()
            {
                WeekDays = weekDays,
                Merges = merges
            };
        }

        /// <summary>
        /// Produces one line per merge in the order given, so the retriever's newest-first order
        /// carries through to the view.
        /// </summary>
        static List<MergeReportLineModel> BuildReportLines(List<MergeActivity.Merge> merges)
        {
            List<MergeReportLineModel> result = new List<MergeReportLineModel>();
            foreach (MergeActivity.Merge merge in merges)
            {
                List<MergeReportField> reportFields = BuildReportLineFields(merge);

                result.Add(new MergeReportLineModel()
                {
                    Fields = reportFields,
                    Status = GetReportLineStatus(reportFields),
                });
            }

            return result;
        }

        /// <summary>
        /// Orders report entries by the type rank from GetEntryTypeValue, and keeps entries of the
        /// same type in their order within the list passed to the constructor.
        /// </summary>
        class MergeReportEntryByTypeComparer : IComparer<MergeReport.Entry>
        {
            internal MergeReportEntryByTypeComparer(List<MergeReport.Entry> entries)
            {
                mEntries = entries;
            }

            public int Compare(MergeReport.Entry xEntry, MergeReport.Entry yEntry)
            {
                if (xEntry == null && yEntry == null)
                    return 0;

                if (xEntry == null || yEntry == null)
                    return 1;

                if (xEntry.Equals(yEntry))
                    return 0;

                // Same type: the entry found earlier in mEntries sorts first. IndexOf uses Equals,
                // so of two equal entries the first occurrence's position counts for both.
                if (xEntry.Type == yEntry.Type)
                {
                    if (mEntries.IndexOf(xEntry) <= mEntries.IndexOf(yEntry))
                        return -1;

                    return 1;
                }

                if (GetEntryTypeValue(xEntry.Type) <= GetEntryTypeValue(yEntry.Type))
                    return -1;

                return 1;
            }

            /// <summary>
            /// Ranks issue tracker first, then merge, build, number and label results, so for
            /// example an issue link sorts before a build result. Unknown types rank 0 and sort
            /// ahead of all known ones.
            /// </summary>
            static int GetEntryTypeValue(string type)
            {
                if (type == TYPE_ISSUETRACKER)
                    return 1;

                if (type == TYPE_MERGE_OK)
                    return 2;

                if (type == TYPE_MERGE_FAILED)
                    return 3;

                if (type == TYPE_BUILD_OK)
                    return 4;

                if (type == TYPE_BUILD_FAILED)
                    return 5;

                if (type == TYPE_NUMBER)
                    return 6;

                if (type == TYPE_LABEL_OK)
                    return 7;

                if (type == TYPE_LABEL_FAILED)
                    return 8;

                // Unknown
                return 0;
            }

            List<MergeReport.Entry> mEntries;
        }

        /// <summary>
        /// Type strings match exactly and case-sensitively. Any type outside the eight constants
        /// throws, so an entry that the comparer accepts with rank 0 still fails here.
        /// </summary>
        static MergeReportField BuildMergeReportField(MergeReport.Entry property)
        {
            if (property.Type == TYPE_ISSUETRACKER)
                return BuildIssueTrackerField(property);
            else if (property.Type == TYPE_MERGE_OK)
                return BuildSucceededMergeField(property);
            else if (property.Type == TYPE_MERGE_FAILED)
                return BuildFailedMergeField(property);
            else if (property.Type == TYPE_BUILD_OK)
                return BuildSucceededBuildField(property);
            else if (property.Type == TYPE_BUILD_FAILED)
                return BuildFailedBuildField(property);
            else if (property.Type == TYPE_LABEL_OK)
                return BuildSucceededLabelField(property);
            else if (property.Type == TYPE_LABEL_FAILED)
                return BuildFailedLabelField(property);
            else if (property.Type == TYPE_NUMBER)
                return BuildNumberField(property);

            throw new Exception("Not supported type: " + property.Type);
        }

        static MergeReportField BuildIssueTrackerField(MergeReport.Entry property)
        {
            return new MergeReportField()
            {
                DisplayText = GetDisplayText(property.Text),
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.None
            };
        }

        static MergeReportField BuildSucceededMergeField(MergeReport.Entry property)
        {
            string mergeText = property.Type;
            // A plain "ok" shows only the type. Any other text is added as a reason: Type
            // "merge_ok" with Text "fast-forward" gives "merge_ok (reason: fast-forward)".
            // DisplayText stays just the type either way.
            if (property.Text != "ok")
                mergeText += string.Format(" (reason: {0})", property.Text);

            return new MergeReportField()
            {
                DisplayText = property.Type,
                Text = mergeText,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Success
            };
        }

        static MergeReportField BuildFailedMergeField(MergeReport.Entry property)
        {
            return new MergeReportField()
            {
                DisplayText = property.Type,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Danger
            };
        }

        static MergeReportField BuildSucceededLabelField(MergeReport.Entry property)
        {
            return new MergeReportField()
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Success
            };
        }

        static MergeReportField BuildFailedLabelField(MergeReport.Entry property)
        {
            return new MergeReportField()
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Danger
            };
        }

        static MergeReportField BuildSucceededBuildField(MergeReport.Entry property)
        {
            return new MergeReportField()
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Success
            };
        }

        static MergeReportField BuildFailedBuildField(MergeReport.Entry property)
        {
            return new MergeReportField()
            {
                DisplayText = property.Text,
                Text = property.Text,
                Url = property.Link,
                Severity = MergeReportFieldSeverity.Danger
            };
        }

        static MergeReportField BuildNumberField(MergeReport.Entry property)
        {
            // Joins the entry's label and value; Text "Tests" and Value 42 give "Tests: 42". This
            // field has no link and no severity.
            string text = string.Format("{0}: {1}", property.Text, property.Value);
            return new MergeReportField()
            {
                DisplayText = GetDisplayText(text),
                Text = text,
                Severity = MergeReportFieldSeverity.None
            };
        }

        /// <summary>
        /// An empty field list gives Ok, as does any list with no Danger field; Success and None
        /// fields do not change the status.
        /// </summary>
        static MergeReportLineStatus GetReportLineStatus(List<MergeReportField> reportFields)
        {
            foreach (MergeReportField reportField in reportFields)
            {
                if (reportField.Severity == MergeReportFieldSeverity.Danger)
                    return MergeReportLineStatus.Failed;
            }

            return MergeReportLineStatus.Ok;
        }

        static string GetDisplayText(string text)
        {
            // Texts of up to 50 characters are shown whole. A 60-character text becomes its first
            // 50 characters, with outer whitespace trimmed, followed by "...", so at most 53
            // characters.
            if (text.Length <= 50)
                return text;

            return text.Substring(0, 50).Trim() + "...";
        }

        /// <summary>
        /// Type strings as stored in merge reports, used both for ranking and for choosing a field
        /// builder.
        /// </summary>
        const string TYPE_ISSUETRACKER = "issuetracker";
        const string TYPE_MERGE_OK = "merge_ok";
        const string TYPE_MERGE_FAILED = "merge_failed";
        const string TYPE_BUILD_OK = "build_ok";
        const string TYPE_BUILD_FAILED = "build_failed";
        const string TYPE_NUMBER = "number";
        const string TYPE_LABEL_FAILED = "label_failed";
        const string TYPE_LABEL_OK = "label_ok";
    }
}
