/*
 * Builds a one-level annotate graph for a changeset's differences. It creates the revision's node
 * and, only when the revision belongs to that changeset, one leaf node for each of its parent and
 * merge-source revisions.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Annotate;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    public static class ChangesetDifferencesAnnotateGraphBuilder
    {
        public static AnnotateNode BuildAnnotateGraphForChangesetDifferences(
            long revId, long csetId, RevisionAncestorsCalculator.IDataProvider dataProvider)
        {
            long startTicks = Environment.TickCount;

            AnnotateNode result = BuildAnnotateGraph(revId, csetId, dataProvider);

            mAnnotateLog.DebugFormat("Annotate: Getting annotate graph for changeset {0} differences from rev {1}: {2} ms",
               csetId, revId, Environment.TickCount - startTicks);

            return result;
        }

        static AnnotateNode BuildAnnotateGraph(
            long revId, long csetId, RevisionAncestorsCalculator.IDataProvider dataProvider)
        {
            RevisionInfo revInfo = dataProvider.GetRevision(revId);

            if (revInfo == null)
                return null;

            AnnotateNode result = AnnotateNodeBuilder.BuildAnnotateNode(revInfo);

            // A revision outside the changeset is returned as a lone node with an empty ancestor
            // list.
            if (revInfo.Changeset != csetId)
                return result;

            IList<RevisionInfo> revInfos =
                RevisionAncestorsCalculator.GetRevisionAncestors(revInfo, dataProvider);

            foreach (RevisionInfo ri in revInfos)
            {
                // Ancestor nodes are new leaves that are not expanded further, so the graph never
                // goes deeper than one level.
                result.Ancestors.Add(AnnotateNodeBuilder.BuildAnnotateNode(ri));
            }

            return result;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
