/*
 * Creates repository-level records through the data stores and decides which ACL, if any, each new
 * record points to. A new repository gets its own empty ACL. That ACL inherits from the parent
 * repository's ACL for a module, and from the repository server ACL otherwise. Triggers take the
 * repository server ACL id. Links, attributes, branches, markers, secured paths and items take the
 * ACL id of their repository. Changesets, realizations, reviews and review comments are stored
 * with the owner SEID but no ACL id.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using SecurityManager;
using Codice.CM.Server;
using Codice.CM.Data;

namespace SecurityManager
{
    internal class SecuredObjectCreator : ISecuredObjectCreator
    {
        private static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("SecuredObjectCreator");

        /// <summary>
        /// The repository record is created first because its Id is what the ACL's creator object
        /// and the module check are built from.
        /// </summary>
        public RepositoryInfo CreateSecuredRepository(
            string repositoryName,
            Module module,
            RepId parentRepId,
            SEID owner)
        {
            RepositoryInfo repInfo = RepositoryStoreFactory.Get().CreateRepository(
                repositoryName,
                module,
                parentRepId,
                owner);

            Acl acl = new Acl();
            acl.CreatorObject = new SOTRepository(repInfo.Id);

            acl.Inheritance = new AclInheritanceEntry[1];

            acl.Inheritance[0] = new AclInheritanceEntry();

            // A module links to the ACL of parentRepId, so its permissions follow the containing
            // repository. A top-level repository links to the repository server ACL instead.
            if (repInfo.Id.IsModule())
            {
                Acl parentRepAcl = DataQueryFactory.GetAclQuery()
                    .GetRepositoryAcl(parentRepId);
                acl.Inheritance[0].AclId = parentRepAcl.AclId;
            }
            else
            {
                Acl repServerAcl = DataQueryFactory.GetAclQuery().GetRepositoryServerAcl();
                acl.Inheritance[0].AclId = repServerAcl.AclId;
            }

            // The ACL starts with no entries of its own. Until entries are added, everything comes
            // through the single inheritance link.
            acl.Entries = new AclEntry[0];

            DataStoreFactory.GetAclStore().CreateAcl(acl);

            return repInfo;
        }

        /// <summary>
        /// Triggers are attached to the repository server ACL rather than to any repository ACL.
        /// </summary>
        public TriggerInfo CreateTrigger(TriggerInfo info)
        {
            long aclId = DataQueryFactory.GetAclQuery().GetRepositoryServerAcl().AclId;

            return DataStoreFactory.Get().SaveRepositoriesTrigger(
                info,
                aclId);
        }

        /// <summary>
        /// A thin pass-through to the data store that returns the record id it produces. No ACL is
        /// looked up.
        /// </summary>
        public long CreateChangeset(
            RepId repId,
            long csetId,
            string comment,
            long brId,
            System.DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            SEID owner)
        {
            long recordId = DataStoreFactory.Get().CreateChangeset(
                repId, csetId, comment, brId, timeStamp,
                parentCset, bIsComplete, rootRevId, owner);

            return recordId;
        }

        /// <summary>
        /// The id is passed as -1 and the guid as Guid.Empty; only the link id, source,
        /// destination, time and owner come from the caller.
        /// </summary>
        public long CreateLinkRealization(
            RepId repId,
            long linkId,
            long src,
            long dst,
            ulong utcTimeTicks,
            SEID owner)
        {
            long result = DataStoreFactory.Get().CreateLinkRealization(
                repId, /*id*/ -1, linkId, src, dst, utcTimeTicks,
                System.Guid.Empty, owner);

            return result;
        }

        /// <summary>
        /// The repository's ACL is read through AclStore and its AclId is stored on the link, with
        /// the time set to 0 here.
        /// </summary>
        public LinkInfo CreateLink(
            RepId repId,
            string name,
            string comment,
            System.Guid guid,
            SEID owner)
        {
            SOTRepository sotRep = new SOTRepository(repId);

            Acl repAcl = AclStore.Get().GetAcl(sotRep);
            long aclId = repAcl.AclId;

            LinkInfo result = DataStoreFactory.Get().CreateLink(
                repId,
                /*id*/-1,
                name,
                comment,
                /*timeTicks*/0,
                guid,
                aclId,
                owner);

            return result;
        }

        /// <summary>
        /// Like CreateLink, the attribute takes the repository's ACL id. The id, time and guid are
        /// fixed values, and a trailing -1 is passed as well.
        /// </summary>
        public AttributeInfo CreateAttribute(
            RepId repId,
            string name,
            string comment,
            SEID owner)
        {
            SOTRepository sotRep = new SOTRepository(repId);
            Acl repAcl = AclStore.Get().GetAcl(sotRep);
            long aclId = repAcl.AclId;

            AttributeInfo result = DataStoreFactory.Get().CreateAttribute(
                repId,
                /*attrId*/-1,
                name,
                comment,
                /*utcTimeTicks*/0,
                System.Guid.Empty,
                aclId,
                owner,
                -1);
            return result;
        }

        /// <summary>
        /// Stores the attribute value for srcObj with time 0 and an empty guid. No ACL id is
        /// passed.
        /// </summary>
        public void CreateAttributeRealization(
            RepId repId,
            long attrId,
            long srcObj,
            string value,
            SEID owner)
        {
            DataStoreFactory.Get().CreateAttributeRealization(
                repId,
                attrId,
                srcObj,
                value,
                /*utcTimeTicks*/0,
                System.Guid.Empty,
                owner,
                -1);
        }

        /// <summary>
        /// The branch is stored with the caller's time and guid and the repository's ACL id. Note
        /// that the store call takes the comment before the time and guid.
        /// </summary>
        public BranchInfo CreateBranch(
            RepId repId,
            long csetId,
            string name,
            long parentId,
            System.Guid guid,
            string comment,
            ulong utcTimeTicks,
            SEID owner)
        {
            SOTRepository sotRep = new SOTRepository(repId);
            Acl repAcl = AclStore.Get().GetAcl(sotRep);
            long aclId = repAcl.AclId;

            BranchInfo result = DataStoreFactory.Get().CreateBranch(
                repId,
                csetId,
                name,
                parentId,
                comment,
                utcTimeTicks,
                guid,
                aclId,
                owner);

            return result;
        }

        /// <summary>
        /// The marker records the repository's ACL id next to its changeset, comment and time.
        /// </summary>
        public MarkerInfo CreateMarker(
            RepId repId,
            string name,
            long csetId,
            string comment,
            ulong utcTimeTicks,
            SEID owner)
        {
            SOTRepository sotRep = new SOTRepository(repId);

            Acl repAcl = AclStore.Get().GetAcl(sotRep);
            long aclId = repAcl.AclId;

            MarkerInfo result = DataStoreFactory.Get().CreateMarker(
                repId,
                name,
                csetId,
                comment,
                utcTimeTicks,
                aclId,
                owner);

            return result;
        }

        /// <summary>
        /// Records a move of itemId between the two paths and their directory revisions, with time
        /// 0 and an empty guid, under the given SEID.
        /// </summary>
        public void CreateMoveRealization(
            RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            SEID seid)
        {
            DataStoreFactory.Get().CreateMoveRealization(
                repId,
                itemId,
                srcPath,
                srcDirRevId,
                dstPath,
                dstDirRevId,
                /*utcTimeTicks*/0,
                System.Guid.Empty,
                seid);
        }

        /// <summary>
        /// The review is stored with id -1, an empty guid and a further -1, together with the
        /// caller's title, target, status, assignee, type and modified time.
        /// </summary>
        public long CreateReview(
            RepId repId,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            System.DateTime modified,
            SEID owner)
        {
            return DataStoreFactory.Get().CreateReview(
                repId,
                /*id*/ -1,
                title,
                targetId,
                status,
                assignee,
                targetType,
                modified,
                -1,
                System.Guid.Empty,
                owner);
        }

        /// <summary>
        /// Passes 0, -1 and Guid.Empty for the remaining store arguments after the caller's
        /// location and comment text.
        /// </summary>
        public long CreateReviewComment(
            RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string comment,
            SEID owner)
        {
            return DataStoreFactory.Get().CreateReviewComment(
                repId,
                reviewId,
                revisionId,
                locationSpec,
                comment,
                0,
                -1,
                System.Guid.Empty,
                owner);
        }

        /// <summary>
        /// The arguments are reordered for the store: comment and type come before parentCommentId.
        /// </summary>
        public long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string location,
            long csetId,
            SEID owner)
        {
            return DataStoreFactory.Get().CreateCodeReviewComment(
                repId,
                reviewId,
                comment,
                type,
                parentCommentId,
                revisionId,
                location,
                csetId,
                /*id*/ -1,
                0,
                -1,
                System.Guid.Empty,
                owner);
        }

        /// <summary>
        /// The secured path is saved through the secured path store, bound to the repository's ACL
        /// id and tagged with the caller's tag.
        /// </summary>
        public long CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            SEID owner)
        {
            SOTRepository sotRep = new SOTRepository(repId);
            Acl repAcl = AclStore.Get().GetAcl(sotRep);
            long aclId = repAcl.AclId;

            return DataStoreFactory.GetSecuredPathStore().
                CreateSecuredPath(repId, path, tag, aclId, owner);
        }

        /// <summary>
        /// Each revision gets FIdAcl -1, and a null Comment becomes an empty string before the
        /// block save. Both changes are made on the caller's list objects.
        /// </summary>
        public void CreateSecuredRevisions(
            RepId repId,
            List<RevisionInfo> revs)
        {
            foreach (RevisionInfo rev in revs)
            {
                rev.FIdAcl = -1;

                if (rev.Comment == null)
                    rev.Comment = string.Empty;
            }

            // TickCount values are subtracted only to log elapsed milliseconds for the save; they
            // are not used for anything else.
            int start = System.Environment.TickCount;

            DataStoreFactory.GetBlockStore().SaveRevisions(
                repId,
                revs,
                null,
                -1,
                null);

            mLog.DebugFormat("SaveRevisionInfos: [{0}] in {1}ms",
                revs.Count, System.Environment.TickCount - start);
        }

        /// <summary>
        /// All items in the batch get the same ACL id, the one returned for the repository by
        /// GetRepositoryAcl. They are then saved in one block call and the elapsed time is logged.
        /// </summary>
        public void CreateSecuredItems(
            RepId repId,
            List<ItemInfo> items)
        {
            long rootAclId = DataQueryFactory.GetAclQuery().GetRepositoryAcl(
                repId).AclId;

            foreach (ItemInfo item in items)
                item.FIdAcl = rootAclId;

            int start = System.Environment.TickCount;
            DataStoreFactory.GetBlockStore().SaveItems(repId, items, -1, null);
            mLog.DebugFormat(
                "SaveItems: [{0}] in {1}ms",
                items.Count,
                System.Environment.TickCount - start);
        }
    }
}
