/*
 * Creates a bare annotate node for a revision, with an empty ancestor list that the graph builders
 * fill in.
 */
using System.Collections;
using Codice.CM.Common;

namespace Codice.CM.Server.Annotate
{
    internal static class AnnotateNodeBuilder
    {
        internal static AnnotateNode BuildAnnotateNode(RevisionInfo revInfo)
        {
            AnnotateNode result = new AnnotateNode();

            result.RevInfo = revInfo;
            result.Ancestors = new ArrayList();

            return result;
        }
    }
}
