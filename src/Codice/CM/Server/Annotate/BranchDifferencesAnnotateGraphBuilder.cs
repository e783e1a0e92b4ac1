/*
 * Builds an annotate graph limited to what changed on one branch. The breadth-first walk is like
 * the plain graph builder, but GetAncestors decides for each revision. Revisions on the branch get
 * their full parent and merge ancestors, and revisions elsewhere become leaves. The exception is
 * sources of Replaced merges, whose history is searched back to the branch's own revisions. The
 * data provider supplies both the revision data and the replaced and date checks.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Annotate;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    public static class BranchDifferencesAnnotateGraphBuilder
    {
        public static AnnotateNode BuildAnnotateGraphForBranchDifferences(
            long revId, long brId, IDataProvider dataProvider)
        {
            long startTicks = Environment.TickCount;

            AnnotateNode result = BuildAnnotateGraph(revId, brId, dataProvider);

            mAnnotateLog.DebugFormat("Annotate: Getting annotate graph for branch {0} differences from rev {1}: {2} ms",
               brId, revId, Environment.TickCount - startTicks);

            return result;
        }

        static AnnotateNode BuildAnnotateGraph(long revId, long brId, IDataProvider dataProvider)
        {
            RevisionInfo revInfo = dataProvider.GetRevision(revId);

            if (revInfo == null)
                return null;

            // The map is local, so each call builds an independent graph; it keeps one node per
            // revision id and lets merge diamonds share nodes.
            Dictionary<long, AnnotateNode> nodes = new Dictionary<long, AnnotateNode>();

            AnnotateNode result = AnnotateNodeBuilder.BuildAnnotateNode(revInfo);
            nodes.Add(revInfo.Id, result);

            Queue<AnnotateNode> nodesToProcess = new Queue<AnnotateNode>();
            nodesToProcess.Enqueue(result);

            while (nodesToProcess.Count > 0)
            {
                AnnotateNode node = nodesToProcess.Dequeue();

                IList<RevisionInfo> revInfoAncestors = GetAncestors(
                    node.RevInfo, brId, dataProvider);

                foreach (RevisionInfo ancestorRevInfo in revInfoAncestors)
                {
                    AnnotateNode child;

                    if (nodes.TryGetValue(ancestorRevInfo.Id, out child))
                    {
                        node.Ancestors.Add(child);
                        continue;
                    }

                    child = AnnotateNodeBuilder.BuildAnnotateNode(ancestorRevInfo);
                    nodes.Add(ancestorRevInfo.Id, child);

                    node.Ancestors.Add(child);
                    nodesToProcess.Enqueue(child);
                }
            }

            return result;
        }

        static IList<RevisionInfo> GetAncestors(
            RevisionInfo revInfo, long brId, IDataProvider dataProvider)
        {
            if (revInfo.BranchId != brId)
            {
                // Off-branch revisions end the walk here, so history from other branches is not
                // expanded into the graph.
                if (!dataProvider.IsReplacedRevision(revInfo.Id))
                    return new List<RevisionInfo>();

                return GetReplacedRelevantAncestors(revInfo, brId, dataProvider);
            }

            return RevisionAncestorsCalculator.GetRevisionAncestors(revInfo, dataProvider);
        }

        static IList<RevisionInfo> GetReplacedRelevantAncestors(
            RevisionInfo revInfo, long brId, IDataProvider dataProvider)
        {
            IList<RevisionInfo> result = new List<RevisionInfo>();

            if (!dataProvider.IsReplacedAncestorNeeded(revInfo))
                return result;

            // Revisions are marked when enqueued, not when dequeued, so one reached through both
            // its parent and a merge is queued only once.
            Dictionary<long, RevisionInfo> analyzedRevs = new Dictionary<long, RevisionInfo>();

            Queue<RevisionInfo> revsToProcess = new Queue<RevisionInfo>();
            revsToProcess.Enqueue(revInfo);
            analyzedRevs.Add(revInfo.Id, revInfo);

            while (revsToProcess.Count > 0)
            {
                RevisionInfo revToProcess = revsToProcess.Dequeue();

                // Reaching the branch ends this path: the on-branch revision becomes a direct
                // ancestor of the replaced node, and its own history is left to the main walk.
                // Example: replaced rev R on another branch has parent P, also on another branch
                // and recent enough. P's parent Q is on brId, so the result is [Q] and P gets no
                // node.
                if (revToProcess.BranchId == brId)
                {
                    result.Add(revToProcess);
                    continue;
                }

                // Off-branch revisions that are too old are dropped without expanding their
                // ancestors, which bounds the search.
                if (!dataProvider.IsReplacedAncestorNeeded(revToProcess))
                    continue;

                IList<RevisionInfo> revInfoAncestors =
                    RevisionAncestorsCalculator.GetRevisionAncestors(revToProcess, dataProvider);

                foreach (RevisionInfo ancestorRevInfo in revInfoAncestors)
                {
                    if (analyzedRevs.ContainsKey(ancestorRevInfo.Id))
                        continue;

                    analyzedRevs.Add(ancestorRevInfo.Id, ancestorRevInfo);
                    revsToProcess.Enqueue(ancestorRevInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the two questions GetAncestors needs beyond plain revision and merge-source lookup.
        /// </summary>
        public interface IDataProvider : RevisionAncestorsCalculator.IDataProvider
        {
            bool IsReplacedRevision(long revId);
            bool IsReplacedAncestorNeeded(RevisionInfo rev);
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
