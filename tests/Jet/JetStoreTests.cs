/*
 * Exercises the Jet file-based datalayer, each test on a fresh JetStore in its own temp folder.
 * Objects written through the store factories are read back after Reopen, cleaning shrinks the
 * labels file, the changeset id sequence survives reopening, a failed module rename leaves the
 * module in place, a config with datafilesize=0 is written back, and a hand-written version 1
 * reviews file is upgraded to version 2. Storage files start with a 10-byte header, a 2-byte
 * version then an 8-byte logical length that counts the header, which the length assertions rely
 * on. BuildItem, BuildRevision and WriteVersion1Review build the rows the tests persist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using DatalayerFs;
using DatalayerFs.Upgrades;
using Xunit;

namespace Tests.Jet
{
    /// <summary>
    /// xUnit runs the tests of one named collection one after another; JetStore sets process-wide
    /// ServerConf state and reloads the static Datalayer, so these tests must not overlap.
    /// </summary>
    [Collection("Datalayer")]
    public class JetStoreTests
    {
        [Fact]
        public void RepositoryObjectsAreReadBackAfterReopening()
        {
            // Disposing the store closes all datalayer connections and deletes its temp folder.
            using (JetStore jet = new JetStore())
            {
                RepositoryInfo rep = RepositoryStoreFactory.Get().CreateRepository(
                    "jetrep", null, RepId.Invalid, jet.Owner);
                // The repository is created and then registered before any object is stored in it.
                RepositoryStoreFactory.Get().RegisterNewRepository(rep, null, RepId.Invalid);

                IDataStore store = DataStoreFactory.Get();
                // The branch gets a comment so that blob-stored text is checked after reopening
                // too.
                BranchInfo main = store.CreateBranch(
                    rep.Id, 0, "main", -1, "the main branch", 0, Guid.Empty, -1, jet.Owner);

                // The tree of changeset 0: the root directory with one file.
                IDataQuery query = DataQueryFactory.Get();
                IBlockDataStore blockStore = DataStoreFactory.GetBlockStore();
                // Items and revisions all take their ids from the repository's next object id, so
                // the four ids are distinct.
                ItemInfo rootItem = BuildItem(query.GetNextRepositoryObjectId(rep.Id), EnumItemType.enRootDirectory, jet.Owner);
                ItemInfo fileItem = BuildItem(query.GetNextRepositoryObjectId(rep.Id), EnumItemType.enFile, jet.Owner);
                blockStore.SaveItems(rep.Id, new List<ItemInfo> { rootItem, fileItem }, -1, null);

                RevisionInfo rootRev = BuildRevision(
                    query.GetNextRepositoryObjectId(rep.Id), rootItem.Id, EnumRevisionType.enDirectory, 0, string.Empty, jet.Owner);
                RevisionInfo fileRev = BuildRevision(
                    query.GetNextRepositoryObjectId(rep.Id), fileItem.Id, EnumRevisionType.enTextFile,
                    5, Convert.ToBase64String(MD5.HashData(new byte[] { 1, 2, 3, 4, 5 })), jet.Owner);
                blockStore.SaveRevisions(
                    rep.Id, new List<RevisionInfo> { rootRev, fileRev }, new List<RepObjectInfo>(), -1, null);
                // Places the file revision inside the root directory revision under the name
                // a.txt, which the tree lookup below finds.
                blockStore.SaveChildItems(rep.Id, new List<ChildItem> {
                    new ChildItem("a.txt", rootRev.Id, fileRev.Id, fileItem.Id, 420) }, null);

                // Passing rootRev.Id makes the tree saved above the tree of changeset 0;
                // GetChangesetTree later depends on it.
                long csetObjId = store.CreateChangeset(
                    rep.Id, 0, "first changeset", main.Id, DateTime.UtcNow, -1, true, rootRev.Id, jet.Owner);
                store.CreateMarker(rep.Id, "BL001", 0, "first label", 0, -1, jet.Owner);
                AttributeInfo status = store.CreateAttribute(
                    rep.Id, -1, "status", "build status", 0, Guid.Empty, -1, jet.Owner, -1);
                // The attribute value is attached to the changeset's object id, not its number 0.
                store.CreateAttributeRealization(
                    rep.Id, status.Id, csetObjId, "passed", 0, Guid.Empty, jet.Owner, -1);
                LinkInfo link = store.CreateLink(
                    rep.Id, -1, "merge", "merge link", 0, Guid.Empty, -1, jet.Owner);
                // A link realization from the changeset to itself; the test only checks that it
                // can be found again.
                store.CreateLinkRealization(
                    rep.Id, -1, link.Id, csetObjId, csetObjId, 0, Guid.Empty, jet.Owner);
                long reviewId = store.CreateReview(
                    rep.Id, -1, "review the first changeset", csetObjId, 1, jet.Owner,
                    (int)ObjectType.ChangeSet, DateTime.UtcNow, -1, Guid.Empty, jet.Owner);

                // An ACL granting the owner view, created first so that its AclId exists when it
                // is attached to the branch.
                Acl acl = new Acl();
                acl.CreatorObject = new SOTRepObject(rep.Id, main.Id);
                acl.Entries = new AclEntry[] { new AclEntry() };
                acl.Entries[0].Seid = jet.Owner;
                acl.Entries[0].Perm.Grant(Permissions.view);
                acl.Inheritance = new AclInheritanceEntry[0];
                DataStoreFactory.GetAclStore().CreateAcl(acl);
                DataStoreFactory.GetAclStore().UpdateRepObjectAcl(rep.Id, main.Id, acl.AclId);

                // Closes all connections and initializes the datalayer again, so every read below
                // goes through a freshly initialized store.
                jet.Reopen();

                Assert.Equal(rep.Id, RepositoryQueryFactory.Get().GetRepositoryInfoByName("jetrep").Id);

                // A new query is taken from the factory after reopening.
                query = DataQueryFactory.Get();
                BranchInfo readBranch = query.GetBranchInfo(rep.Id, main.Id);
                Assert.Equal("main", readBranch.Name);
                Assert.Equal("the main branch", readBranch.Comment);

                ChangesetInfo cset = query.FindChangesetByNumber(rep.Id, 0);
                Assert.Equal(csetObjId, cset.Id);
                Assert.Equal(main.Id, cset.BranchId);
                Assert.Equal("first changeset", cset.Comment);

                // Builds the tree of changeset 0 from the root path and looks up the file by name.
                TreeNode file = query.GetChangesetTree(rep.Id, 0, false, "/").GetChildByName("a.txt");
                Assert.Equal(fileRev.Id, file.RevInfo.Id);
                Assert.Equal(fileItem.Id, file.RevInfo.ItemId);
                Assert.Equal(fileRev.Hash, file.RevInfo.Hash);
                Assert.Equal(5, file.RevInfo.Size);

                Assert.Equal(0, query.FindMarkerByName(rep.Id, "BL001").Changeset);
                Assert.Equal("passed", query.FindAttributeRealizationForObject(
                    rep.Id, status.Id, csetObjId).Value);
                Assert.NotNull(query.FindLinkRealization(rep.Id, csetObjId, csetObjId, "merge"));

                ReviewInfo review = query.GetReviewInfo(rep.Id, reviewId);
                Assert.Equal("review the first changeset", review.Title);
                Assert.Equal(jet.Owner, review.Assignee);

                Acl readAcl = DataQueryFactory.GetAclQuery().GetRepObjectAcl(rep.Id, main.Id);
                Assert.Equal(acl.AclId, readAcl.AclId);
                Assert.Equal(jet.Owner, readAcl.Entries[0].Seid);
            }
        }

        [Fact]
        public void CleaningKeepsLiveLabelsAndDropsDeletedOnes()
        {
            using (JetStore jet = new JetStore())
            {
                RepositoryInfo rep = RepositoryStoreFactory.Get().CreateRepository(
                    "cleanrep", null, RepId.Invalid, jet.Owner);
                RepositoryStoreFactory.Get().RegisterNewRepository(rep, null, RepId.Invalid);

                IDataStore store = DataStoreFactory.Get();
                BranchInfo main = store.CreateBranch(
                    rep.Id, 0, "main", -1, null, 0, Guid.Empty, -1, jet.Owner);
                store.CreateChangeset(
                    rep.Id, 0, null, main.Id, DateTime.UtcNow, -1, true, -1, jet.Owner);
                store.CreateMarker(rep.Id, "kept", 0, null, 0, -1, jet.Owner);
                MarkerInfo deleted = store.CreateMarker(rep.Id, "deleted", 0, null, 0, -1, jet.Owner);
                store.DeleteMarkerFull(rep.Id, deleted.Id);

                // The labels file is found by search, because its folder depends on the
                // repository's layout under the base path.
                string labelsFile = Directory.GetFiles(
                    jet.JetPath, "labels.dat", SearchOption.AllDirectories)[0];
                // Header 10 plus two 48-byte rows: 10 + 96 = 106; the deleted label still takes a
                // row until cleaning.
                Assert.Equal(10 + 2 * 48, JetStore.GetStoredLength(labelsFile));

                StorageCleaner.CleanDatalayerFs();

                // After cleaning only the kept row remains: 10 + 48 = 58.
                Assert.Equal(10 + 48, JetStore.GetStoredLength(labelsFile));
                IDataQuery query = DataQueryFactory.Get();
                Assert.NotNull(query.FindMarkerByName(rep.Id, "kept"));
                Assert.Null(query.FindMarkerByName(rep.Id, "deleted"));
            }
        }

        [Fact]
        public void ChangesetIdsDoNotGoBackWhenAnOlderIdIsNotifiedAfterReopening()
        {
            using (JetStore jet = new JetStore())
            {
                RepositoryInfo rep = RepositoryStoreFactory.Get().CreateRepository(
                    "seqrep", null, RepId.Invalid, jet.Owner);
                RepositoryStoreFactory.Get().RegisterNewRepository(rep, null, RepId.Invalid);

                IDataQuery query = DataQueryFactory.Get();
                long first = query.GetNextChangesetId(rep.Id);
                // Two ids are taken, so first is the older one when it is notified below.
                long last = query.GetNextChangesetId(rep.Id);

                jet.Reopen();
                query = DataQueryFactory.Get();
                // Notifying the older id after reopening must not rewind the sequence: the next id
                // is last + 1, not first + 1.
                query.NotifyChangesetId(rep.Id, first);

                Assert.Equal(last + 1, query.GetNextChangesetId(rep.Id));
            }
        }

        [Fact]
        public void RenamingAModuleUnderAMissingParentModuleFails()
        {
            using (JetStore jet = new JetStore())
            {
                IRepositoryStore repStore = RepositoryStoreFactory.Get();
                RepositoryInfo rep = repStore.CreateRepository("modrep", null, RepId.Invalid, jet.Owner);
                repStore.RegisterNewRepository(rep, null, RepId.Invalid);
                // A module repository nested under the parent repository.
                RepositoryInfo module = repStore.CreateRepository(
                    "modrep/mod", Module.FromString("modrep/mod"), rep.Id, jet.Owner);
                repStore.RegisterNewRepository(module, Module.FromString("modrep/mod"), rep.Id);

                // The target path goes through a parent module that does not exist; the rename
                // throws and the old name still resolves to the same module id.
                Assert.Throws<CmException>(() => repStore.RenameRepository(module.Id, "modrep/missing/mod"));
                Assert.Equal(module.Id, RepositoryQueryFactory.Get().GetRepositoryInfoByName("modrep/mod").Id);
            }
        }

        [Fact]
        public void ConfigWithUnlimitedDataFileSizeIsWrittenBack()
        {
            string confFile = Path.Combine(Path.GetTempPath(), "jet-" + Guid.NewGuid().ToString("N") + ".conf");
            // datafilesize=0 is the unlimited setting, which ParseFile reports as long.MaxValue.
            File.WriteAllLines(confFile, new string[] { "basepath=jet", "datafilesize=0" });

            try
            {
                // Parsing and writing back must keep the unlimited meaning, so the second parse
                // still yields long.MaxValue.
                FsConfParser.WriteFile(confFile, FsConfParser.ParseFile(confFile, "jet"));

                Assert.Equal(long.MaxValue, FsConfParser.ParseFile(confFile, "jet").BlobDataFileMaxSize);
            }
            finally
            {
                File.Delete(confFile);
            }
        }

        [Fact]
        public void UpgradeMovesVersion1ReviewsToVersion2WithTheirAssignee()
        {
            using (JetStore jet = new JetStore())
            {
                RepositoryInfo rep = RepositoryStoreFactory.Get().CreateRepository(
                    "oldrep", null, RepId.Invalid, jet.Owner);
                RepositoryStoreFactory.Get().RegisterNewRepository(rep, null, RepId.Invalid);

                IDataStore store = DataStoreFactory.Get();
                BranchInfo main = store.CreateBranch(
                    rep.Id, 0, "main", -1, null, 0, Guid.Empty, -1, jet.Owner);
                store.CreateChangeset(
                    rep.Id, 0, null, main.Id, DateTime.UtcNow, -1, true, -1, jet.Owner);
                // The owner's seid id in the repository, which the version 1 row refers to.
                int ownerSeidId = (int)DataQueryFactory.GetSeidQuery().GetRepositorySeidId(rep.Id, jet.Owner);

                StorageFilePaths paths = new StorageFilePaths(jet.JetPath, null, string.Empty, string.Empty);
                // The title goes into reviewtitles.dat, and the returned offset is what the
                // version 1 row refers to.
                long titleOffset = DatalayerFs.Serializers.Names.NameWriter.Write("old review",
                    LockedStorageFile.Build(Directory.GetFiles(
                        jet.JetPath, "reviewtitles.dat", SearchOption.AllDirectories)[0]));
                // Replaces the reviews file with a version 1 file holding one review, id 900,
                // whose target is the main branch.
                WriteVersion1Review(
                    paths.GetRepositoryReviewsFile(0, rep.Id), 900, titleOffset, main.Id, ownerSeidId);
                // Marking the repository database as version 1 makes the upgrade manager treat it
                // as not upgraded, as the next assertion checks.
                DatabaseInfoFactory.Get().SetRepositoryDatabaseVersion(rep.Id, 1);

                Assert.False(UpgradeManagerFactory.Get().IsRepositoryUpgraded(rep.Id));
                Assert.True(UpgradeManagerFactory.Get().UpgradeRepositories());
                Assert.True(UpgradeManagerFactory.Get().IsRepositoryUpgraded(rep.Id));

                // After the upgrade the reviews file header carries version 2.
                Assert.Equal(2, JetStore.GetStoredVersion(paths.GetRepositoryReviewsFile(0, rep.Id)));
                ReviewInfo review = DataQueryFactory.Get().GetReviewInfo(rep.Id, 900);
                Assert.Equal("old review", review.Title);
                Assert.Equal(main.Id, review.TargetId);
                // The assignee comes back as the owner, resolved from the seid id stored in the
                // version 1 row.
                Assert.Equal(jet.Owner, review.Assignee);
            }
        }

        static ItemInfo BuildItem(long id, EnumItemType type, SEID owner)
        {
            ItemInfo item = new ItemInfo();
            item.Id = id;
            item.Type = type;
            item.GUID = Guid.NewGuid();
            item.Owner = owner;
            item.UtcTimeStamp = DateTime.UtcNow;
            return item;
        }

        static RevisionInfo BuildRevision(
            long id, long itemId, EnumRevisionType type, long size, string hash, SEID owner)
        {
            RevisionInfo revision = new RevisionInfo();
            revision.Id = id;
            revision.ItemId = itemId;
            revision.Type = type;
            revision.Size = size;
            revision.Hash = hash;
            revision.Changeset = 0;
            revision.GUID = Guid.NewGuid();
            revision.Owner = owner;
            return revision;
        }

        /// <summary>
        /// Writes a storage file by hand: version 1 as a short, the logical length 10 + row size as
        /// a long, then the raw row bytes.
        /// </summary>
        static void WriteVersion1Review(
            string reviewsFile, int reviewId, long titleOffset, long branchId, int seidId)
        {
            UpgradeCodeReviewFromVersion1ToVersion2.ReviewRow_Version1 row =
                new UpgradeCodeReviewFromVersion1ToVersion2.ReviewRow_Version1(
                    reviewId, Guid.NewGuid().ToByteArray(), seidId, DateTime.UtcNow.Ticks,
                    DateTime.UtcNow.Ticks, titleOffset, (int)branchId, 0, seidId, (byte)ObjectType.Branch);

            byte[] rowBytes = new byte[UpgradeCodeReviewFromVersion1ToVersion2.ReviewRow_Version1.StructSize];
            // Copies the row struct's raw bytes into an array sized to its StructSize.
            MemoryMarshal.Write(rowBytes, in row);

            // FileMode.Create truncates the existing reviews file, so it holds only this one row.
            using (FileStream stream = new FileStream(reviewsFile, FileMode.Create, FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((short)1);
                writer.Write((long)(10 + rowBytes.Length));
                writer.Write(rowBytes);
            }
        }
    }
}
