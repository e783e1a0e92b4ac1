/*
 * Turns a list of ACL ids into ACL copies ready for replication, and then rewrites the security
 * ids in their entries as numeric ids. GetAcls loads each ACL, makes a copy and swaps its creator
 * object for a replicated counterpart, dropping ACLs created by the server object. ResolveSeids
 * then runs over the result and matches each entry's SEID against the replicated SEID list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class AclsRetriever
    {
        /// <summary>
        /// Changes the ACLs in place. Each entry's SEID is replaced by one whose data is the
        /// matched numeric id as a string, and the group flag is kept. For example, an entry (data
        /// "x", group false) matching a ReplicatedSEID with Id 7 becomes SEID("7", false), and an
        /// unmatched entry becomes "-1".
        /// </summary>
        internal static void ResolveSeids(List<Acl> acls, List<ReplicatedSEID> seids)
        {
            foreach (Acl acl in acls)
            {
                // ACLs without entries have nothing to rewrite.
                if (acl.Entries == null)
                    continue;

                foreach (AclEntry aclEntry in acl.Entries)
                {
                    long seidId = GetSeidId(aclEntry.Seid, seids);
                    aclEntry.Seid = new SEID(
                       seidId.ToString(), aclEntry.Seid.IsGroup);
                }
            }
        }

        /// <summary>
        /// Returns the ACLs in the same order as aclIds. Ids that fail to load, and ACLs that
        /// ProcessAcl drops, are left out, so the result can be shorter than the input.
        /// </summary>
        internal static List<Acl> GetAcls(
            RepId repId,
            List<long> aclIds,
            IAclQuery aclQuery)
        {
            List<Acl> acls = new List<Acl>();
            foreach (long aclId in aclIds)
            {
                Acl acl = GetAcl(repId, aclId, aclQuery);

                acl = ProcessAcl(repId, acl, aclQuery);

                if (acl != null)
                    acls.Add(acl);
            }

            return acls;
        }

        /// <summary>
        /// Works on the object returned by Clone(), so that changing CreatorObject does not touch
        /// the ACL the query handed back. Returns null when the input is null or the creator is a
        /// repository server, and GetAcls skips those.
        /// </summary>
        static Acl ProcessAcl(RepId repId, Acl acl, IAclQuery aclQuery)
        {
            if (acl == null)
                return null;

            acl = acl.Clone() as Acl;

            if (acl.Inheritance != null)
            {
                foreach (AclInheritanceEntry parentEntry in acl.Inheritance)
                {
                    // A parent that cannot be found is only logged and skipped. Parents that are
                    // found are passed through ProcessAcl in turn.
                    Acl parentAcl = aclQuery.GetParentAcl(acl, parentEntry.AclId);
                    if (parentAcl == null)
                    {
                        mLog.InfoFormat(
                            "The parent ACL {0} of ACL {1} can't be found",
                            parentEntry.AclId, acl.AclId);
                        continue;
                    }

                    ProcessAcl(repId, parentAcl, aclQuery);
                }
            }

            if (acl.CreatorObject is SOTRepObject)
            {
                SOTRepObject sot = (SOTRepObject)acl.CreatorObject;
                // Keeps the object id but wraps it in the replicated form.
                acl.CreatorObject = new SOTReplicatedRepObject(sot.ObjId);
                return acl;
            }

            if (acl.CreatorObject is SOTRepository)
            {
                acl.CreatorObject = new SOTReplicatedRepository();
                return acl;
            }

            if (acl.CreatorObject is SOTRepositoryServer)
                return null;

            CmAssert.AssertFalse(true);
            return acl;
        }

        /// <summary>
        /// Any exception from the query is logged and becomes null, so one unreadable ACL does not
        /// stop the rest of the list.
        /// </summary>
        static Acl GetAcl(
             RepId repId,
             long aclId,
             IAclQuery aclReader)
        {
            try
            {
                return aclReader.GetRepAcl(repId, aclId);
            }
            catch (Exception)
            {
                mLog.ErrorFormat(
                    "The aclid {0} (rep:{1}) could not be resolved",
                    aclId, repId);
            }

            return null;
        }

        /// <summary>
        /// Does a linear scan in which both Data and the group flag must match. The first match
        /// wins, and no match returns -1 after logging.
        /// </summary>
        static long GetSeidId(SEID seid, List<ReplicatedSEID> seids)
        {
            foreach (ReplicatedSEID replicSeid in seids)
            {
                if (seid.Data != replicSeid.data)
                    continue;
                if (seid.IsGroup != replicSeid.bIsGroup)
                    continue;

                return replicSeid.Id;
            }

            mLog.ErrorFormat(
                "The seidid for seid (data:{0}, isgroup:{1}) could not be resolved",
                seid.Data, seid.IsGroup);

            return -1;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
