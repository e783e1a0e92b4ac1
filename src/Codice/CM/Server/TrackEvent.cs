/*
 * Sends usage events for checkins, code review creation and changeset deletion to the event
 * tracking store. Each public method passes DoTrackEvent an event name and a delegate that builds
 * event-specific details. The delegate runs only when tracking is enabled and an organization is
 * found. When ServerConf reports IsCloud1, the organization comes from the call context; otherwise
 * it comes from the server GetCloudServer.IfUnique picks from the repository's replication source
 * names. Details are appended to an organization and user prefix as colon-separated key=value
 * pairs, and any failure is logged rather than thrown.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.EventTracking;
using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Data;

using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;

namespace Codice.CM.Server
{
    public static class TrackEvent
    {
        public static void Checkin(
            RepId repId,
            CheckinSource ciSource,
            List<RevisionInfo> revisionInfos)
        {
            DoTrackEvent(
                repId,
                EventName.PlasticCheckin,
                () => CheckinData.GetExtraInfo(ciSource, revisionInfos));
        }

        public static void CreateReview(RepId repId)
        {
            DoTrackEvent(
            repId,
            EventName.PlasticCreateCodeReview,
            () => null);
        }

        public static void DeleteChangeset(RepId repId)
        {
            DoTrackEvent(
            repId,
            EventName.PlasticDeleteChangeset,
            () => null);
        }

        static void DoTrackEvent(
            RepId repId,
            EventName eventName,
            Func<string> GetExtraInfo)
        {
            // Every step, including the extra-info delegate, runs inside the try, so tracking
            // errors are logged and never reach the calling checkin or delete.
            try
            {
                if (StoreEvent.IsDisabled)
                    return;

                string organization = GetOrganization(repId);
                // Without an organization, the event is dropped silently.
                if (string.IsNullOrEmpty(organization))
                    return;

                string user = CmCallContext.Current.GetUser().Data;

                string extraInfo = TrackEvent.GetExtraInfo(organization, user, GetExtraInfo());

                StoreEvent.Async(BuildEvent.FromUse(eventName, extraInfo));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Event tracking failed: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static string GetOrganization(RepId repId)
        {
            if (ServerConf.Get().IsCloud1())
                return OrganizationContext.GetCurrentOrganization();

            List<string> servers = DataQueryFactory.Get().GetReplicationSourceServerNames(repId);
            string cloudServer = GetCloudServer.IfUnique(servers, ServiceLocator.GetBuildPlasticServer());
            if (string.IsNullOrEmpty(cloudServer))
                return null;

            return ServerOrganizationParser.GetOrganizationFromServer(cloudServer);
        }

        static string GetExtraInfo(string organization, string user, string extraInfo)
        {
            // For example, organization org1, user u1 and extra "fileCount=2" give
            // "organization=org1:user=u1:fileCount=2"; an empty extra leaves just the prefix.
            string result = string.Format("organization={0}:user={1}",
                organization, user);

            if (string.IsNullOrEmpty(extraInfo))
                return result;

            return result + ":" + extraInfo;
        }

        public static class CheckinData
        {
            internal static string GetExtraInfo(
                CheckinSource ciSource,
                List<RevisionInfo> revisionInfos)
            {
                int wordCountInComment = GetWordCountInComment(ciSource.comment);
                int fileCount = GetFileCount(revisionInfos);
                bool isMergeResult = IsMergeResult(ciSource.pendingMergeLinks);

                // For example, the comment "fix  bug", two text file revisions and no merge links
                // give "wordCountInComment=2:fileCount=2:isMergeResult=False", since bool formats
                // as True or False.
                string result = string.Format(
                    "wordCountInComment={0}:fileCount={1}:isMergeResult={2}",
                    wordCountInComment, fileCount, isMergeResult);

                // The merge type is appended only for merge results; GetMergeType applies the same
                // emptiness test and would return null otherwise.
                if (!isMergeResult)
                    return result;

                string mergeType = GetMergeType(ciSource.pendingMergeLinks);
                return result + ":mergeType=" + mergeType;
            }

            internal static int GetWordCountInComment(string comment)
            {
                if (string.IsNullOrEmpty(comment))
                    return 0;

                // Only spaces, CR and LF separate words, and empty entries are dropped, so "a
                // b\r\nc" counts 3; tabs do not split words.
                char[] wordSeparator = new char[] { ' ', '\r', '\n' };
                return comment.Split(wordSeparator, System.StringSplitOptions.RemoveEmptyEntries).Length;
            }

            internal static int GetFileCount(List<RevisionInfo> revisionInfos)
            {
                int fileCount = 0;
                foreach (RevisionInfo revInfo in revisionInfos)
                {
                    // Only text and binary file revisions are counted; all other revision types
                    // are ignored.
                    if (revInfo.Type == EnumRevisionType.enTextFile ||
                        revInfo.Type == EnumRevisionType.enBinaryFile)
                        fileCount++;
                }

                return fileCount;
            }

            internal static bool IsMergeResult(Codice.CM.Common.Serialization.SerializedPendingMergeLinks serializedPendingMergeLinks)
            {
                // A null wrapper, null Data or an empty array all mean the checkin is not a merge.
                var links = serializedPendingMergeLinks == null ? null : serializedPendingMergeLinks.Data;

                if (links == null || links.Length == 0)
                    return false;

                return true;
            }

            public static string GetMergeType(Codice.CM.Common.Serialization.SerializedPendingMergeLinks serializedPendingMergeLinks)
            {
                var links = serializedPendingMergeLinks == null ? null : serializedPendingMergeLinks.Data;

                if (links == null || links.Length == 0)
                    return null;

                var mergeTypes = new System.Collections.Generic.List<string>();
                // Keeps distinct type names in first-seen order and joins them with commas; for
                // example, links of types X, Y, X yield "X,Y".
                foreach (var link in links)
                {
                    string mergeType = link.MergeType.ToString();

                    if (!mergeTypes.Contains(mergeType))
                        mergeTypes.Add(mergeType);
                }

                return string.Join(",", mergeTypes);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("TrackEvent");
    }
}
