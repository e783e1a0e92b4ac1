using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.GitRepo
{
    internal static class LastValidBranchReferenceCalculator
    {
        /// <summary>
        /// Returns the Git reference for the newest changeset on the branch that has a stored
        /// mapping and is not ignored. It walks parents while they stay on this branch and returns
        /// null as soon as the walk leaves it or reaches changeset 0.
        /// </summary>
        internal static string CalculateLastValidReference(
            RepId repId,
            BranchInfo branch,
            ChangesetIgnorer ignorer,
            ReadonlySyncStorage readonlyStorage)
        {
            long currentCsetId = branch.Changeset;

            // A branch head of 0 means the branch has no changesets yet, so there is nothing to
            // map.
            if (currentCsetId == 0)
                return null;

            //If the Last Reference is usable, return it
            if (readonlyStorage.HasChangesetMapping(currentCsetId) &&
                !ignorer.IsIgnoredCset(currentCsetId))
                return readonlyStorage.GetChangesetMapping(currentCsetId);

            // This creates a Map<CsetId, ParentId> which we query later
            // We do not use FullTreeBranchChangesetTableList because while client can return the whole 
            // tree for a branch, this stratey is much quicker.
            // No need to query all the types used in the tree when only sha and parents information is needed
            Query branchQuery = new Query();
            branchQuery.ObjectType = EnumQueryObjectType.Changeset;
            Predicate cond = new Predicate("=",
                new PredicateValue(branch.Id));
            cond.Object1.SolvedValue = branch.Id;
            cond.FieldType = EnumQueryAttributeType.ChangesetBranch;
            branchQuery.Conditions = cond;

            ChangesetExtendedInfoArray result = 
                (ChangesetExtendedInfoArray)ServiceHandlers.GetItemHandler().
                ExecuteSimpleQuery(repId, branchQuery);

            // Maps each changeset of this branch to its parent. Parents on other branches are
            // absent from the map, so the walk stops there.
            Dictionary<long, long> map = new Dictionary<long, long>();
            foreach (ChangesetInfo ci in result.Data)
            {
                map.Add(ci.ChangesetId, ci.ParentId);
            }

            while (currentCsetId != 0)
            {
                if (!map.ContainsKey(currentCsetId))
                    return null;

                string gitReference = readonlyStorage.
                    GetChangesetMapping(currentCsetId);

                if (!ForeignRevision.IsNullOrEmpty(gitReference) &&
                    !ignorer.IsIgnoredCset(currentCsetId))
                    return gitReference;

                // The out parameter replaces currentCsetId with the parent, which is how the walk
                // moves one step up.
                if (!map.TryGetValue(currentCsetId, out currentCsetId))
                    return null;
            }

            return null;
        }

        /// <summary>
        /// The debug file must hold exactly "yyyy-MM-dd HH:mm:ss", for example "2020-01-31
        /// 13:45:00". A missing file or one that fails to parse falls back to the production
        /// ignorer, which ignores nothing.
        /// </summary>
        internal static ChangesetIgnorer BuildChangesetIgnorer(RepId repId)
        {
            // This code is meant only for debugging purposes
            // It allows to ignore the last csets in the repo to test specific situations
            // in the Git client - ex. biosync refresh
            string confData = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "gitserverhackdate.conf");

            if (!File.Exists(confData))
                return ChangesetIgnorer.BuildForProduction();

            try
            {
                string text = File.ReadAllText(confData);
                string format = "yyyy-MM-dd HH:mm:ss";
                DateTime limitTimestamp = DateTime.ParseExact(text,
                    format, CultureInfo.InvariantCulture);

                mLog.InfoFormat("Going to ignore changesets after '{0}'",
                    limitTimestamp);

                return ChangesetIgnorer.BuildForDebugging(repId, limitTimestamp);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error parsing '{0}' content. Error: {1}",
                    confData, ex.Message);

                return ChangesetIgnorer.BuildForProduction();
            }
        }

        internal class ChangesetIgnorer
        {
            private ChangesetIgnorer()
            {
            }

            internal static ChangesetIgnorer BuildForProduction()
            {
                return new ChangesetIgnorer();
            }

            internal static ChangesetIgnorer BuildForDebugging(
                RepId repId, DateTime limitTimestamp)
            {
                Dictionary<long, ChangesetInfo> changesets =
                    LoadChangesets(repId);

                ChangesetIgnorer result = new ChangesetIgnorer();
                result.mChangesetsCache = changesets;
                result.mLimitTmestamp = limitTimestamp;

                return result;
            }

            /// <summary>
            /// Without a cache, nothing is ignored. Unknown ids are not ignored either. Otherwise a
            /// changeset is ignored when its UTC timestamp is later than the limit read from the
            /// file.
            /// </summary>
            internal bool IsIgnoredCset(long csetId)
            {
                if (mChangesetsCache == null)
                    return false;

                ChangesetInfo cset;
                if (!mChangesetsCache.TryGetValue(csetId, out cset))
                    return false;

                return cset.UtcTimeStamp > mLimitTmestamp;
            }

            /// <summary>
            /// Loads every changeset in the repository. Duplicate ids would make Add throw.
            /// </summary>
            private static Dictionary<long, ChangesetInfo> LoadChangesets(RepId repId)
            {
                Query q = new Query();
                q.ObjectType = EnumQueryObjectType.Changeset;

                // Grab all and keep in memory.
                // This should be fast enough in servers and debug environemnts,
                // where the cache is meant to be used.
                // The actual csets we care (the last/HEADs ones) are at the bottom ot
                // this list
                ChangesetExtendedInfoArray serverCsets =
                    (ChangesetExtendedInfoArray)ServiceHandlers.GetItemHandler().
                    ExecuteSimpleQuery(repId, q);

                Dictionary<long, ChangesetInfo> result = new Dictionary<long, ChangesetInfo>();
                foreach (ChangesetInfo ci in serverCsets.Data)
                {
                    result.Add(ci.ChangesetId, ci);
                }

                return result;
            }

            Dictionary<long, ChangesetInfo> mChangesetsCache;

            DateTime mLimitTmestamp = DateTime.Now;
        }

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
