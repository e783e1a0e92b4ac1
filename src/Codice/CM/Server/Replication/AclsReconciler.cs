/*
 * Assigns destination ACL ids to a batch of replicated ACLs in three passes. The first pass sorts
 * each ACL by its creator: repository ACLs take the destination repository ACL id, ACLs of objects
 * that already exist on the destination are collected per object, unlinked ones are dropped, and
 * the rest count as new. New ACLs then receive a consecutive block of fresh ids, and existing ones
 * take the id their object already has, which is also recorded in aclsToMerge.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Reconcile the acl of the replicated object with the repository only.
    /// </summary>
    internal static class AclsReconciler
    {
        internal static void ReconcileAcls(
            RepId repId,
            IList acls,
            Hashtable aclsToMerge,
            AclTranslator aclTranslator,
            ObjectTranslator objTranslator,
            ReplicationProgress progress)
        {
            if (acls == null || acls.Count == 0)
                return;

            // Each ACL advances progress twice, once in ProcessAcls and once in whichever step
            // settles it, so 3 ACLs give a total of 6.
            progress.SetTotal(acls.Count * 2);

            IList<Acl> newAcls = new List<Acl>();
            Dictionary<long, Acl> existingAclsByDstObjId = new Dictionary<long, Acl>();

            ProcessAcls(
                repId,
                acls,
                newAcls,
                existingAclsByDstObjId,
                aclTranslator,
                objTranslator,
                progress);

            ProcessNewAcls(repId, newAcls, progress);

            ProcessExistingAcls(
                repId,
                aclsToMerge,
                existingAclsByDstObjId,
                progress);
        }

        static void ProcessAcls(
            RepId repId,
            IList acls,
            IList<Acl> newAcls,
            Dictionary<long, Acl> existingAclsByDstObjId,
            AclTranslator aclTranslator,
            ObjectTranslator objTranslator,
            ReplicationProgress progress)
        {
            // Walks backwards so that RemoveAt(i) does not shift the entries still to be visited.
            for (int i = acls.Count - 1; i >= 0; i--)
            {
                progress.Increment();

                Acl acl = (Acl)acls[i];

                if (acl.CreatorObject is SOTReplicatedRepository)
                {
                    acl.AclId = aclTranslator.GetDstRepositoryAclId();
                    progress.Increment();
                    continue;
                }

                if (!(acl.CreatorObject is SOTReplicatedRepObject))
                {
                    newAcls.Add(acl);
                    continue;
                }

                long dstObjId =
                    ((SOTReplicatedRepObject)acl.CreatorObject).ObjId;

                ReplicatedObjectInfoPusher objPusher = objTranslator.GetSrcObj(dstObjId);

                // Such ACLs are removed from the caller's list and from the translator cache, so
                // no later step assigns them an id.
                if (PusherObjectOperator.IsNull(ref objPusher) && objPusher.bIsReference)
                {
                    mLog.ErrorFormat("Removing unlinked ACL {0}", acl.AclId);
                    acls.RemoveAt(i);
                    aclTranslator.RemoveAcl(acl.AclId);
                    progress.Increment();
                    continue;
                }

                if (!objPusher.bExists)
                {
                    newAcls.Add(acl);
                    continue;
                }

                // Add throws if two ACLs resolve to the same ObjectId.
                existingAclsByDstObjId.Add(objPusher.ObjectId, acl);
            }
        }

        static void ProcessNewAcls(
            RepId repId,
            IList<Acl> newAcls,
            ReplicationProgress progress)
        {
            if (newAcls.Count == 0)
                return;

            // The returned value is used as the first of a consecutive range: with a start of 100,
            // three new ACLs get 100, 101 and 102.
            long nextNewAclId = DataQueryFactory.GetAclQuery().
                GetNextRepositoryAclIds(repId, newAcls.Count);

            foreach (Acl acl in newAcls)
            {
                acl.AclId = nextNewAclId++;
                progress.Increment();
            }
        }

        static void ProcessExistingAcls(
            RepId repId,
            Hashtable aclsToMerge,
            Dictionary<long, Acl> existingAclsByDstObjId,
            ReplicationProgress progress)
        {
            if (existingAclsByDstObjId.Count == 0)
                return;

            Dictionary<long, long> aclIdsByDstObjId = DataQueryFactory.GetAclQuery().
                GetRepObjectsAclIds(repId, existingAclsByDstObjId.Keys);

            foreach (long dstObjId in existingAclsByDstObjId.Keys)
            {
                progress.Increment();

                Acl acl = existingAclsByDstObjId[dstObjId];

                // The indexer throws if the query returned no ACL id for an object.
                long aclId = aclIdsByDstObjId[dstObjId];

                acl.AclId = aclId;

                // Used as a set keyed by destination ACL id, so several objects sharing one ACL
                // produce a single entry.
                aclsToMerge[aclId] = aclId;
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Replication");
    }
}
