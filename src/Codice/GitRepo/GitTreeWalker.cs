/*
 * Lists the SHAs of Git objects reachable from a tree that are not reachable from its parent tree.
 * The parent tree is walked first to collect every SHA it reaches. That set then makes the second
 * walk skip known objects, including whole subtrees whose SHA matches, because an equal tree SHA
 * means equal contents. Both trees must be non-null, since each walk reads tree.Sha.
 */
using System;
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.GitRepo
{
    using Tree = LibGit2Sharp.Tree;

    internal static class GitTreeWalker
    {
        internal static List<string> GetNewShas(
            Tree parentTree, Tree tree)
        {
            Dictionary<string, object> parentShasMapping =
                WalkTree(parentTree, new Dictionary<string, object>());
            Dictionary<string, object> treeShasMapping =
                WalkTree(tree, parentShasMapping);
            return new List<string>(treeShasMapping.Keys);
        }

        static Dictionary<string, object> WalkTree(
            Tree tree, Dictionary<string, object> shasAlreadyWalked)
        {
            Dictionary<string, object> shasMapping =
                new Dictionary<string, object>();

            // If the root is already known, nothing new is reported: identical parent and child
            // trees yield an empty list.
            if (shasAlreadyWalked.ContainsKey(tree.Sha))
                return shasMapping;

            shasMapping.Add(tree.Sha, null);

            Stack<Tree> pendingTreesToBeWalked =
                new Stack<Tree>();
            pendingTreesToBeWalked.Push(tree);

            // One entry object is reused, and each Next call refills it before its fields are
            // read.
            TreeEntryInfo dummyResult = new TreeEntryInfo();
            while (pendingTreesToBeWalked.Count > 0)
            {
                TreeIterator it = pendingTreesToBeWalked.Pop().Iterator;
                while (it.Next(dummyResult))
                {
                    string sha = dummyResult.TargetId.Sha;
                    if (shasMapping.ContainsKey(sha) || shasAlreadyWalked.ContainsKey(sha))
                        continue;

                    // Submodule entries point to commits and are skipped
                    if (dummyResult.Type == GitObjectType.Commit)
                        continue;

                    // Both blobs and trees are recorded, but only non-empty trees are pushed to be
                    // walked.
                    shasMapping.Add(sha, null);

                    if (dummyResult.Type == GitObjectType.Tree)
                    {
                        Tree dummyTree = dummyResult.Target as Tree;
                        if (dummyTree == null || dummyTree.Count == 0)
                            continue;

                        pendingTreesToBeWalked.Push(dummyTree);
                    }
                }
            }

            return shasMapping;
        }
    }
}
