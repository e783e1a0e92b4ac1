/*
 * Builds the annotate graph for one revision, with one node per reachable revision linked to its
 * parent and merge-source revisions. The public BuildAnnotateGraph picks the starting revision id.
 * The private overload then walks ancestors breadth-first through RevisionAncestorsCalculator,
 * using the data provider given at construction. The mNodes map is instance state shared by the
 * walk and BuildAnnotateNode and is cleared at the start of each build. A revision reached by
 * several paths therefore gets one node that all its descendants point to.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Annotate;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    public class AnnotateGraphBuilder
    {
        public AnnotateGraphBuilder(RevisionAncestorsCalculator.IDataProvider dataProvider)
        {
            mDataProvider = dataProvider;
        }

        public AnnotateNode BuildAnnotateGraph(RevisionInfo revInfo)
        {
            long startTicks = Environment.TickCount;

            long revisionId = GetRevisionId(revInfo);

            AnnotateNode result = BuildAnnotateGraph(revisionId);

            mAnnotateLog.DebugFormat("Annotate: Getting Annotate node from changeset {0} of item id {1}: {2} ms",
               revInfo.Changeset, revInfo.ItemId, Environment.TickCount - startTicks);

            return result;
        }

        static long GetRevisionId(RevisionInfo revInfo)
        {
            long revisionId = revInfo.CheckedOut ? revInfo.ParentId : revInfo.Id;
            return revisionId;
        }

        AnnotateNode BuildAnnotateGraph(long revId)
        {
            RevisionInfo revInfo = mDataProvider.GetRevision(revId);

            if (revInfo == null)
                return null;

            // Clearing is needed because the map outlives each call; without it, nodes from an
            // earlier build would be linked into this graph.
            mNodes.Clear();

            AnnotateNode result = BuildAnnotateNode(revInfo);

            Queue<AnnotateNode> nodesToProcess = new Queue<AnnotateNode>();
            nodesToProcess.Enqueue(result);

            while (nodesToProcess.Count > 0)
            {
                AnnotateNode node = nodesToProcess.Dequeue();

                IList<RevisionInfo> revInfoAncestors =
                    RevisionAncestorsCalculator.GetRevisionAncestors(node.RevInfo, mDataProvider);

                foreach (RevisionInfo ancestorRevInfo in revInfoAncestors)
                {
                    AnnotateNode child;

                    // For an ancestor that already has a node, the existing node is linked and not
                    // enqueued again, so each revision is expanded once even when merges create
                    // diamonds.
                    if (mNodes.TryGetValue(ancestorRevInfo.Id, out child))
                    {
                        node.Ancestors.Add(child);
                        continue;
                    }

                    child = BuildAnnotateNode(ancestorRevInfo);
                    node.Ancestors.Add(child);
                    nodesToProcess.Enqueue(child);
                }
            }

            return result;
        }

        AnnotateNode BuildAnnotateNode(RevisionInfo revInfo)
        {
            AnnotateNode result = AnnotateNodeBuilder.BuildAnnotateNode(revInfo);

            // Dictionary.Add throws on a repeated id; the TryGetValue check in the walk and the
            // Clear before the root prevent that.
            mNodes.Add(revInfo.Id, result);

            return result;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");

        RevisionAncestorsCalculator.IDataProvider mDataProvider;
        Dictionary<long, AnnotateNode> mNodes = new Dictionary<long, AnnotateNode>();
    }
}
