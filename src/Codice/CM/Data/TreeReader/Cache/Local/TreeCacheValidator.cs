/*
 * Runs three consistency checks over every tree cache that CacheManager returns for the
 * TreeLocalCache range, and writes the findings to a TextWriter. Each check goes through
 * GenericValidate. It skips null caches and caches without a RevisionIndex, and it calls the check
 * between the cache's Lock and Unlock. The checks compare cached revision GUIDs against the
 * database, RevisionIndex keys against the ids of their revisions, and tree nodes against the
 * RevisionInfo objects stored in the index. Without an output writer, the first problem found
 * throws instead of being logged, which ends the whole run.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.CM.Server;

namespace Codice.CM.Data.TreeReader.Cache.Local
{
    public class TreeCacheValidator
    {
        public TreeCacheValidator(DataConnection dataConn, TextWriter outputStream)
        {
            mDataConn = dataConn;
            mOutput = outputStream;
        }

        /// <summary>
        /// Each step loops over all caches again and locks each cache separately, so no cache stays
        /// locked from one step to the next.
        /// </summary>
        public void ValidateCaches()
        {
            Validation1();
            Validation2();
            Validation3();
        }

        void GenericValidate(string title, TreeCacheDelegate target) 
        {
            Log(title);

            // foreach casts each IBaseCache element to TreeLocalCache. A null element passes the
            // cast as null and is reported by the check below.
            foreach (TreeLocalCache treeCache in GetAllTreeCaches()) 
            {
                if (treeCache == null || treeCache.RevisionIndex == null) 
                {
                    Log("  Null TreeCache in CacheManager");
                    continue;
                }

                // The lock is taken per cache inside the loop. The finally releases it even when
                // the check throws, which LogError does when there is no output writer.
                treeCache.Lock();

                try 
                {
                    Log("  Repository {0}", treeCache.RepId);

                    target(treeCache);
                } 
                finally 
                {
                    treeCache.Unlock();
                }
            }

            Log("  Finished");
        }

        void Validation1() 
        {
            GenericValidate("Step1: GUID validation", ValidateGuids);
        }
        
        void Validation2() 
        {
            GenericValidate("Step2: Key validation in RevisionIndex", ValidateIndexKeys);
        }

        void Validation3() 
        {
            GenericValidate("Step3: RevInfos unique instance validation", ValidateUniqueRevInfosInTree);
        }

        void ValidateGuids(TreeLocalCache c) 
        {
            // An empty cache skips the database round trip.
            if (c.GetTotalCount() == 0)
                return;

            // Validate the GUIDs. 
            GetAllRevisionGuids allRevisionGuidsQuery = new GetAllRevisionGuids(mDataConn, c.RepId);
            // The query runs through ExecuteServerTransactedCall. Its result maps revision id to
            // GUID for the whole repository of this cache.
            ExecuteServerTransactedCall.Run(allRevisionGuidsQuery.Run);
            Dictionary<long, Guid> result = allRevisionGuidsQuery.GetResult();
            
            foreach (RevisionInfo revInfo in c.RevisionIndex.Values) 
            {
                if (revInfo == null) {
                    LogError("    Warn: Null revision found in the RevisionIndex");
                    continue;
                }
                
                // Revisions with an empty GUID are not compared.
                if (revInfo.GUID == Guid.Empty)
                    continue;

                Guid guidInDb;
                // Each revision has three outcomes: missing from the database, present with a
                // different GUID, or matching. Only the first two are reported.
                if (!result.TryGetValue(revInfo.Id, out guidInDb)) {
                    LogError("    Warn: revId {0} is in cache but is not in the DB", revInfo.Id);
                    continue;
                }

                if (!revInfo.GUID.Equals(guidInDb)) {
                    LogError("    Warn: revId {0} GUID ({1}) doesn't match with that in the DB ({2})", revInfo.Id, revInfo.GUID, guidInDb);
                    continue;
                }
            }
        }

        void ValidateIndexKeys(TreeLocalCache c) 
        {
            // Validate that in the RevisionIndex the index of each RevisionInfo is really the Id of that RevisionInfo
            foreach (KeyValuePair<long, RevisionInfo> entry in c.RevisionIndex) 
            {
                if (entry.Value == null) 
                {
                    LogError("    Warn: Null revision found in the RevisionIndex");
                    continue;
                }
                
                long revisionId = entry.Value.Id;
                // Example: key 42 holding revision 43 is reported as "Revision 43 has wrong index
                // key (42)".
                if (revisionId != entry.Key) 
                {
                    LogError("    Warn: Revision {0} has wrong index key ({1}) in the Revision index", revisionId, entry.Key);
                    continue;
                }                
            }
        }

        void ValidateUniqueRevInfosInTree(TreeLocalCache c) 
        {
            if (c == null || c.RevisionIndex == null) 
            {
                LogError("    Null TreeCache in CacheManager");
                return;
            }

            // Validate the integrity of the RevisionInfo in the Trees with the ones in RevisionIndex.
            // We should have only one RevisionInfo in memory for each instance of
            // a revision as we use it as markers for dirty branches, i.e.

            foreach (TreeNode tree in c.GetRootTrees())
            {
                // Every root tree of the cache is walked in full against the same index.
                ValidateUniqueRevInfosInNode(tree, c.RevisionIndex);
            }
                
        }

        /// <summary>
        /// The walk is depth-first. Each node is checked before its children, and a node whose
        /// check fails is still descended into.
        /// </summary>
        void ValidateUniqueRevInfosInNode(TreeNode node, Dictionary<long, RevisionInfo> index)
        {
            // Validate the node with other sources in cache, 
            // in that way we verify child iteration of its own node
            ValidateRevInfoInNode(node, index);

            if (node.Children == null)
                return;

            foreach (TreeNode child in node.Children)
            {
                ValidateUniqueRevInfosInNode(child, index);
            }
        }

        void ValidateRevInfoInNode(TreeNode node, Dictionary<long, RevisionInfo> index)
        {
            if (node == null)
                return;

            RevisionInfo revInfoInTree = node.RevInfo;
            if (revInfoInTree == null)
            {
                // The node name is logged because there is no revision id to report.
                LogError("    Warn: Node has empty RevInfo: {0}", node.Name);
                return;
            }

            RevisionInfo revInfoInIndex;
            if (!index.TryGetValue(revInfoInTree.Id, out revInfoInIndex))
            {
                LogError("    Warn: Revision id {0} not found in the RevisionIndex", revInfoInTree.Id);
                return;
            }

            // Matching ids are not enough. This reports a node whose RevisionInfo is a different
            // object from the one stored in the index under the same id.
            if (revInfoInTree != revInfoInIndex)
            {
                LogError("    Warn: Revision id {0} has a different instance in RevisionIndex", revInfoInTree.Id);
                return;
            }
        }

        void Log(string msg, params object[] args)
        {
            // Informational messages are dropped when there is no writer, while LogError throws in
            // the same situation.
            if (mOutput == null)
                return;

            mOutput.WriteLine(string.Format(msg, args));
        }

        void LogError(string msg, params object[] args)
        {
            // With no output writer an error becomes an exception carrying the formatted message.
            if (mOutput == null)
                throw new Exception(string.Format(msg, args));

            mOutput.WriteLine(string.Format(msg, args));
        }

        List<IBaseCache> GetAllTreeCaches()
        {
            return CacheManager.GetCaches(TreeLocalCache.TreeCacheRange);
        }


        TextWriter mOutput;
        DataConnection mDataConn;

        /// <summary>
        /// The signature shared by the three per-cache checks that GenericValidate runs.
        /// </summary>
        delegate void TreeCacheDelegate(TreeLocalCache c);
    }
}
