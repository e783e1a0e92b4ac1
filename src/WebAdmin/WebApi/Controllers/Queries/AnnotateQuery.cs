/*
 * Builds a per-line blame for one text revision. Get fetches the annotate graph, and AnnotateLines
 * walks it so that each ancestor's line attributions are ready before a descendant needs them.
 * TakeUnchangedLines then uses a text diff to carry those attributions forward, and BuildModels
 * turns the root's array into one model per line. The contents dictionary caches each revision's
 * text for the whole query, so a revision shared by several descendants is loaded once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using WebAdmin.WebApi.Models;

using RevisionInfo = Codice.CM.Common.RevisionInfo;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public partial class AnnotateQuery : IAnnotateQuery
    {
        /// <summary>
        /// Walks the server's annotate graph of the revision from its oldest ancestors on: each
        /// line keeps the revision of the ancestor it came unchanged from, and the other lines
        /// belong to the revision that wrote them. Returns null for an unknown revision or one
        /// that is not a text file.
        /// </summary>
        IEnumerable<AnnotateModel> IAnnotateQuery.Get(RepId repId, int revisionId, SEID seid)
        {
            RevisionInfo revision = ObjectFinder.FindRevision(repId, revisionId, seid);

            if (revision == null || revision.Type != EnumRevisionType.enTextFile)
                return null;

            // GetAnnotate receives the revision object itself, so the repository it belongs to is
            // attached to it first.
            revision.RepId = repId;

            AnnotateNode graph = AuthenticatedCall.Run(
                seid, () => GetItemHandler().GetAnnotate(revision));

            if (graph == null)
                return null;

            Dictionary<long, TextFile> contents = new Dictionary<long, TextFile>();

            RevisionInfo[] lineRevisions = AnnotateLines(repId, graph, contents, seid);

            return BuildModels(repId, lineRevisions, seid);
        }

        /// <summary>
        /// Ancestors are annotated before the revisions that descend from them. An ancestor that
        /// is still being walked (a merge cycle) is left out of its descendant's annotation.
        /// </summary>
        static RevisionInfo[] AnnotateLines(
            RepId repId,
            AnnotateNode root,
            Dictionary<long, TextFile> contents,
            SEID seid)
        {
            // annotated holds each finished revision's line array by revision id, so a revision
            // reached through several paths is annotated once. visiting marks revisions whose
            // ancestors have been pushed but which are not finished yet.
            Dictionary<long, RevisionInfo[]> annotated = new Dictionary<long, RevisionInfo[]>();
            HashSet<long> visiting = new HashSet<long>();

            Stack<AnnotateNode> pending = new Stack<AnnotateNode>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                // A node is peeked rather than popped on its first visit, so it stays below its
                // ancestors and finishes after them. For R with ancestors A and B that both
                // descend from C, the finishing order is C, B, A, R.
                AnnotateNode node = pending.Peek();
                long revId = node.RevInfo.Id;

                // An ancestor can be pushed a second time by another node before its first copy is
                // visited, and the later copy is simply dropped here.
                if (annotated.ContainsKey(revId))
                {
                    pending.Pop();
                    continue;
                }

                if (visiting.Add(revId))
                {
                    foreach (AnnotateNode ancestor in node.Ancestors)
                    {
                        if (annotated.ContainsKey(ancestor.RevInfo.Id) ||
                            visiting.Contains(ancestor.RevInfo.Id))
                            continue;

                        pending.Push(ancestor);
                    }
                    continue;
                }

                pending.Pop();
                annotated[revId] = AnnotateRevision(repId, node, annotated, contents, seid);
            }

            return annotated[root.RevInfo.Id];
        }

        /// <summary>
        /// Starts with an empty slot for each line of this revision and fills slots from each
        /// finished ancestor in Ancestors order. Lines still empty at the end were written by this
        /// revision.
        /// </summary>
        static RevisionInfo[] AnnotateRevision(
            RepId repId,
            AnnotateNode node,
            Dictionary<long, RevisionInfo[]> annotated,
            Dictionary<long, TextFile> contents,
            SEID seid)
        {
            TextFile content = GetContent(repId, node.RevInfo, contents, seid);

            RevisionInfo[] result = new RevisionInfo[content.NumElements];

            foreach (AnnotateNode ancestor in node.Ancestors)
            {
                RevisionInfo[] ancestorLines;
                if (!annotated.TryGetValue(ancestor.RevInfo.Id, out ancestorLines))
                    continue;

                TakeUnchangedLines(
                    GetContent(repId, ancestor.RevInfo, contents, seid),
                    content,
                    ancestorLines,
                    result);
            }

            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] == null)
                    result[i] = node.RevInfo;
            }

            return result;
        }

        /// <summary>
        /// Lines that the diff leaves untouched pair up in order between ancestor and revision;
        /// each takes the ancestor's annotation unless an earlier ancestor gave it one.
        /// </summary>
        static void TakeUnchangedLines(
            TextFile ancestorContent,
            TextFile content,
            RevisionInfo[] ancestorLines,
            RevisionInfo[] result)
        {
            HashSet<int> changedInAncestor = new HashSet<int>();
            HashSet<int> changedInRevision = new HashSet<int>();

            DiffCollection differences = FileDiff.CalculateDifferences(ancestorContent, content);

            if (differences != null)
            {
                // Positions are 1-based.
                foreach (ItemDiff diff in differences)
                {
                    // The ancestor side is marked for every difference except an addition, and the
                    // revision side for every difference except a removal, since an addition has
                    // no ancestor line and a removal has no revision line.
                    if (diff.DiffType != DifferenceType.Added)
                        changedInAncestor.Add(diff.BasePosition - 1);

                    if (diff.DiffType != DifferenceType.Removed)
                        changedInRevision.Add(diff.ComparePosition - 1);
                }
            }

            // Walks both files together, skipping marked lines on either side and pairing the rest
            // in order until one side runs out. For example, ancestor a,b,c against revision a,x,c
            // with a change at position 2 marks index 1 on both sides. Then a pairs with a, b and
            // x are skipped, c pairs with c, and x stays empty.
            int ancestorLine = 0;
            int line = 0;
            while (ancestorLine < ancestorLines.Length && line < result.Length)
            {
                if (changedInAncestor.Contains(ancestorLine))
                {
                    ancestorLine++;
                    continue;
                }

                if (changedInRevision.Contains(line))
                {
                    line++;
                    continue;
                }

                if (result[line] == null)
                    result[line] = ancestorLines[ancestorLine];

                ancestorLine++;
                line++;
            }
        }

        /// <summary>
        /// Returns the cached text for a revision, loading it on first use. The data is written to
        /// a temporary file under a transactional AuthenticatedCall and read as UTF-8 with
        /// end-of-line differences ignored. The file is deleted whether or not reading succeeds,
        /// and a failed read is not cached.
        /// </summary>
        static TextFile GetContent(
            RepId repId,
            RevisionInfo revInfo,
            Dictionary<long, TextFile> contents,
            SEID seid)
        {
            TextFile result;
            if (contents.TryGetValue(revInfo.Id, out result))
                return result;

            string file = AuthenticatedCall.Run(
                seid, () => DataFromDB.WriteToTemporaryFile(repId, revInfo.Id), true);

            try
            {
                result = new TextFile(file, ComparisonMethodTypes.IgnoreEol, Encoding.UTF8);
            }
            finally
            {
                File.Delete(file);
            }

            contents[revInfo.Id] = result;
            return result;
        }

        static List<AnnotateModel> BuildModels(
            RepId repId, RevisionInfo[] lineRevisions, SEID seid)
        {
            // Names and comments are looked up once per distinct revision, branch and changeset
            // rather than once per line.
            IEnumerable<RevisionInfo> revisions = lineRevisions.Distinct();

            Dictionary<long, string> branchNames = ObjectFinder.GetBranchNames(
                repId, revisions.Select(rev => rev.BranchId).Distinct(), seid);

            Dictionary<SEID, string> ownerNames = new SeidNameResolver().ResolveSeidNames(
                revisions.Select(rev => rev.Owner));

            Dictionary<long, string> comments = new Dictionary<long, string>();
            foreach (long csetId in revisions.Select(rev => rev.Changeset).Distinct())
            {
                ChangesetInfo changeset = ObjectFinder.FindChangeset(repId, csetId, seid);
                // A changeset that cannot be found gets an empty comment, so the per-line lookup
                // below always finds an entry.
                comments[csetId] = changeset == null ? string.Empty : changeset.Comment;
            }

            List<AnnotateModel> result = new List<AnnotateModel>(lineRevisions.Length);
            for (int i = 0; i < lineRevisions.Length; i++)
            {
                RevisionInfo rev = lineRevisions[i];

                // TryGetValue leaves the name null when a branch or owner has no resolved name,
                // and the model then carries null.
                string branchName;
                branchNames.TryGetValue(rev.BranchId, out branchName);

                string ownerName;
                ownerNames.TryGetValue(rev.Owner, out ownerName);

                // Models follow the array order, so Line is the 1-based position of the line in
                // the requested revision.
                result.Add(new AnnotateModel()
                {
                    Line = i + 1,
                    Owner = ownerName,
                    Changeset = (int)rev.Changeset,
                    Branch = branchName,
                    Date = rev.UtcTimeStamp,
                    Comment = comments[rev.Changeset]
                });
            }

            return result;
        }

        static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }
    }
}
