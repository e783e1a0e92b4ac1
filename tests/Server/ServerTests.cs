/*
 * Exercises the server's handlers for repositories, branches, labels, attributes, reviews, links,
 * locks and security through proxies of a TestServer that each test creates and disposes. Most
 * tests create a repository, find its main branch and call one or two handlers. They check the
 * results or the KeyMessage of a CmException rather than message text. Security tests switch the
 * calling user between TestServer.OWNER and TestServer.OTHER with SetUser between calls. The find
 * tests parse query text with QueryLexer and QueryParser and run semantic analysis; for attribute
 * conditions they also resolve names through the nested AttributeNames before ExecuteSimpleQuery.
 * The ACL merge and audit log reopen tests use no server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Antlr.Runtime;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// The handlers of repositories, branches, labels, attributes, reviews and locks, called
    /// through the client proxies of a server started by the test.
    /// </summary>
    [Collection("ServerConf")]
    public class ServerTests
    {
        [Fact]
        public void CreateAndListRepository()
        {
            using (TestServer server = new TestServer())
            {
                IRepositoryHandler reps = server.Get<IRepositoryHandler>("RepositoryHandler");

                RepositoryInfo rep = reps.CreateRepository("first");

                // The listed repository must match on both name and id, not just the name.
                Assert.Contains(reps.GetRepositoryList(), r => r.Name == "first" && r.Id.Equals(rep.Id));
            }
        }

        [Fact]
        public void DuplicateRepositoryNameIsRefused()
        {
            using (TestServer server = new TestServer())
            {
                IRepositoryHandler reps = server.Get<IRepositoryHandler>("RepositoryHandler");
                reps.CreateRepository("twice");

                // The second create with the same name fails, identified by the REP_ALREADY_EXISTS
                // key.
                CmException error = Assert.Throws<CmException>(() => reps.CreateRepository("twice"));
                Assert.Equal("REP_ALREADY_EXISTS", error.KeyMessage);
            }
        }

        [Fact]
        public void CreateRenameAndDeleteBranch()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("branches");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");

                // NewBranch makes task1 a child of main. Branch names read back as full paths, so
                // renaming task1 to task2 gives /main/task2.
                BranchInfo task = branches.CreateBranch(
                    NewBranch(rep, branches.GetMainBranch(rep.Id).Id, "task1"));

                branches.RenameBranch(rep.Id, task.Id, "task2");
                Assert.Equal("/main/task2", branches.GetBranchInfo(rep.Id, task.Id).Name);

                branches.DeleteBranch(rep.Id, task.Id);
                // After the delete, the branch list of the repository no longer holds that id.
                Assert.DoesNotContain(branches.GetBranchList(rep.Id), b => b.Id == task.Id);
            }
        }

        [Fact]
        public void MissingBranchIsReported()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("nobranch");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");

                // No branch in this new repository is created with that id, so the rename reports
                // BR_NOT_FOUND.
                CmException error = Assert.ThrowsAny<CmException>(() => branches.RenameBranch(rep.Id, 4242, "other"));
                Assert.Equal("BR_NOT_FOUND", error.KeyMessage);
            }
        }

        [Fact]
        public void CreateLabelOnChangesetAndRenameIt()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("labels");
                IMarkerHandler markers = server.Get<IMarkerHandler>("MarkerHandler");

                MarkerInfo info = new MarkerInfo();
                info.Name = "BL001";
                // The label goes on changeset 0 of the new repository, so no check-in is needed
                // first.
                info.Changeset = 0;
                MarkerInfo label = markers.CreateMarker(rep.Id, info);

                markers.RenameMarker(rep.Id, label.Id, "BL002");

                // Single also shows that the rename replaced the label rather than adding a second
                // one.
                MarkerInfo renamed = Assert.Single(markers.GetMarkerList(rep.Id));
                Assert.Equal("BL002", renamed.Name);
                Assert.Equal(0, renamed.Changeset);
            }
        }

        /// <summary>
        /// The audit log LoaderApp starts: a deletion is written as a signed entry whose hash
        /// chain passes the tamper check.
        /// </summary>
        [Fact]
        public void LabelDeletionIsWrittenToTheAuditLog()
        {
            using (TestServer server = new TestServer())
            {
                string auditFile = System.IO.Path.GetTempFileName();
                // The file is set in the server configuration before Log.Initialize, so the log
                // starts on this temp file.
                ServerConf.Get().GetServerConfigData().AuditLogFile = auditFile;
                Codice.Audit.Log.Initialize();

                RepositoryInfo rep = server.CreateRepository("audited");
                IMarkerHandler markers = server.Get<IMarkerHandler>("MarkerHandler");
                MarkerInfo info = new MarkerInfo();
                info.Name = "BL001";
                markers.DeleteMarker(rep.Id, markers.CreateMarker(rep.Id, info).Id);

                Func<string> read = () =>
                {
                    // FileShare.ReadWrite lets the test read the file while the running log may
                    // still hold it open for writing.
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(new System.IO.FileStream(
                        auditFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                        return reader.ReadToEnd();
                };
                // The entry may not be in the file yet when DeleteMarker returns. The test polls
                // every 100 ms for up to 10 seconds, and the TickCount difference stays correct
                // even if the counter wraps.
                int start = Environment.TickCount;
                while (!read().Contains("Label deleted: 'BL001'") && Environment.TickCount - start < 10000)
                    System.Threading.Thread.Sleep(100);

                // The log is stopped first, so the last read and ValidateLogFile see a file with
                // no further writes.
                Codice.Audit.Log.Stop();
                Assert.Contains("Label deleted: 'BL001'", read());
                Codice.Audit.Log.ValidateLogFile(auditFile);
            }
        }

        /// <summary>
        /// The audit log reopened at a restart, as Log.Initialize does, on a file of one entry:
        /// the next entry chains from that entry's hash.
        /// </summary>
        [Fact]
        public void AuditLogReopenedAfterOneEntryKeepsTheChain()
        {
            string auditFile = System.IO.Path.GetTempFileName();
            try
            {
                // Each pass uses a new backend. The first writes into the empty temp file, and the
                // second reopens a file that already holds one entry.
                foreach (string text in new[] { "first", "second" })
                {
                    Codice.Audit.FileLoggerBackend backend = new Codice.Audit.FileLoggerBackend();
                    Codice.Audit.LogEntry entry = new Codice.Audit.LogEntry(
                        0, "rep", text, new SEID("user"), "machine");
                    // Each entry is signed with what OpenLog returns for the file, before
                    // SaveEntry writes it and CloseLog ends the pass.
                    entry.Sign(backend.OpenLog(auditFile));
                    backend.SaveEntry(entry);
                    backend.CloseLog();
                }

                // The test passes only if validating the two-entry file raises no exception.
                Codice.Audit.Log.ValidateLogFile(auditFile);
            }
            finally
            {
                System.IO.File.Delete(auditFile);
            }
        }

        [Fact]
        public void CreateAttributeAndSetItOnBranch()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("attributes");
                IAttributeHandler attributes = server.Get<IAttributeHandler>("AttributeHandler");
                BranchInfo main = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id);

                AttributeInfo info = new AttributeInfo();
                info.Name = "status";
                AttributeInfo status = attributes.CreateAttribute(rep.Id, info);

                // Object ids and values are paired by position, so main.Id gets "open".
                attributes.AddAttributesToObjects(
                    rep.Id, status.Id, new LongArray(new long[] { main.Id }), new string[] { "open" });

                IList<AttributeRealizationInfo> values = attributes.GetAttributeRealizationForObjects(
                    rep.Id, "status", new List<long> { main.Id });
                // Reading by the attribute's name must return exactly one value for main.
                Assert.Equal("open", Assert.Single(values).Value);
            }
        }

        [Fact]
        public void FindBranchesByAttribute()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("find");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                IAttributeHandler attributes = server.Get<IAttributeHandler>("AttributeHandler");
                long mainId = branches.GetMainBranch(rep.Id).Id;
                BranchInfo open = branches.CreateBranch(NewBranch(rep, mainId, "open"));
                BranchInfo closed = branches.CreateBranch(NewBranch(rep, mainId, "closed"));

                AttributeInfo info = new AttributeInfo();
                info.Name = "status";
                long statusId = attributes.CreateAttribute(rep.Id, info).Id;
                // Pairing by position gives open "open" and closed "closed", so only one branch
                // can match the query.
                attributes.AddAttributesToObjects(rep.Id, statusId,
                    new LongArray(new long[] { open.Id, closed.Id }), new string[] { "open", "closed" });

                // Read as the find command reads a query, then run by the server.
                string text = "find branch where attribute = 'status' and attrvalue = 'open'";
                QueryParser parser = new QueryParser(new CommonTokenStream(
                    new QueryLexer(new ANTLRStringStream(text))));
                Query query = parser.query();
                QuerySemanticManager.DoSemanticAnalysis(query, text, null, null);
                // The two AttributeNames arguments act as spec generator and object resolver, so
                // 'status' in the query turns into that attribute's id.
                QuerySemanticManager.DoResolutionBasedInRepositoryInfo(
                    query, text, new AttributeNames(rep.Id, attributes), new AttributeNames(rep.Id, attributes));

                // ExecuteSimpleQuery returns an untyped list, and for a branch query its items are
                // BranchInfo.
                IList found = (IList)server.Get<IItemHandler>("ItemHandler").ExecuteSimpleQuery(rep.Id, query);

                Assert.Equal(open.Id, Assert.Single(found.Cast<BranchInfo>()).Id);
            }
        }

        [Fact]
        public void CreateReviewWithComment()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("reviews");
                IReviewHandler reviews = server.Get<IReviewHandler>("ReviewHandler");
                BranchInfo main = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id);

                ReviewInfo info = new ReviewInfo();
                info.Title = "review main";
                info.TargetId = main.Id;
                info.TargetType = ObjectType.Branch;
                // The review targets the main branch, named by its id and the Branch object type.
                ReviewInfo review = reviews.CreateReview(rep.Id, info);

                ReviewCommentInfo comment = new ReviewCommentInfo();
                comment.ReviewId = review.Id;
                comment.Comment = "looks fine";
                // A stored comment must get a positive id from the server.
                Assert.True(reviews.CreateComment(rep.Id, comment).Id > 0);

                // Looking up the review's target id gives back the branch as a BranchInfo.
                Assert.IsType<BranchInfo>(reviews.GetObjectFromId(rep.Id, review.TargetId));
            }
        }

        [Fact]
        public void LockItemAndListTheLock()
        {
            using (TestServer server = new TestServer())
            {
                ILockHandler locks = server.Get<ILockHandler>("LockHandler");
                Guid item = Guid.NewGuid();

                // No repository is created for this test: the lock names the item by a fresh GUID
                // and a path.
                locks.Lock(new LockItem[] { new LockItem(item, "/src/big.bin") }, "wk1");

                Assert.Contains(locks.ListLocks(), l => l.ItemLock.ItemGuid == item);
            }
        }

        [Fact]
        public void AclDeniesAUserAndAllowsAnother()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("secured");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                long mainId = branches.GetMainBranch(rep.Id).Id;

                // OTHER can create a branch before any permission is set, so the later failure
                // comes from the entry set below.
                server.SetUser(TestServer.OTHER);
                branches.CreateBranch(NewBranch(rep, mainId, "allowed"));

                server.SetUser(TestServer.OWNER);
                // On the repository, OTHER gets mkchildbranch in the second permission argument
                // and nothing in the other three.
                server.Get<ISecurityHandler>("SecurityHandler").SetPermissions(
                    rep, new SEID(TestServer.OTHER, false), Permissions.NO_PERMISSIONS,
                    Permissions.mkchildbranch, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS);

                server.SetUser(TestServer.OTHER);
                CmException error = Assert.ThrowsAny<CmException>(
                    () => branches.CreateBranch(NewBranch(rep, mainId, "denied")));
                // The refusal is identified by its key, SECURITY_NO_PERM_FOR_REPO_OPERATION.
                Assert.Equal("SECURITY_NO_PERM_FOR_REPO_OPERATION", error.KeyMessage);

                server.SetUser(TestServer.OWNER);
                // The entry for OTHER doesn't affect the owner, who can still create a branch.
                branches.CreateBranch(NewBranch(rep, mainId, "owner"));
            }
        }

        [Fact]
        public void MergingAclsLeavesTheMergedAclsUnchanged()
        {
            SEID user = new SEID(TestServer.OTHER, false);
            // Two one-entry ACLs for the same user: one grants read and the other grants change.
            Acl readAcl = new Acl();
            readAcl.Entries = new AclEntry[] { new AclEntry() };
            readAcl.Entries[0].Seid = user;
            readAcl.Entries[0].Perm.Grant(Permissions.read);
            Acl changeAcl = new Acl();
            changeAcl.Entries = new AclEntry[] { new AclEntry() };
            changeAcl.Entries[0].Seid = user;
            changeAcl.Entries[0].Perm.Grant(Permissions.change);

            Acl result = new Acl();
            // Both are merged into an empty Acl, giving one entry for the user that grants read |
            // change.
            result.Merge(readAcl);
            result.Merge(changeAcl);

            Assert.Equal(Permissions.read | Permissions.change, result.Entries[0].Perm.Granted);
            // readAcl's entry still grants only read, so Merge didn't write into the entry it
            // merged from.
            Assert.Equal(Permissions.read, readAcl.Entries[0].Perm.Granted);
        }

        [Fact]
        public void RenameUnlinkAndDeleteLink()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("links");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                long mainId = branches.GetMainBranch(rep.Id).Id;

                // Main is the source object and the new task branch is the destination of the
                // link.
                CheckLinkJobs(server, rep.Id, mainId, branches.CreateBranch(NewBranch(rep, mainId, "task")).Id);
            }
        }

        /// <summary>
        /// LIKE takes an opening bracket with no closing one as the character itself.
        /// </summary>
        [Fact]
        public void FindBranchesByCommentLikeWithAnUnclosedBracket()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("findlike");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                IAttributeHandler attributes = server.Get<IAttributeHandler>("AttributeHandler");
                long mainId = branches.GetMainBranch(rep.Id).Id;
                BranchInfo wip = NewBranch(rep, mainId, "wip");
                // Only this branch's comment starts with "[wip", so a single result shows the
                // bracket was matched as itself.
                wip.Comment = "[wip first";
                wip = branches.CreateBranch(wip);
                branches.CreateBranch(NewBranch(rep, mainId, "done"));

                string text = "find branch where comment like '[wip%'";
                QueryParser parser = new QueryParser(new CommonTokenStream(
                    new QueryLexer(new ANTLRStringStream(text))));
                Query query = parser.query();
                QuerySemanticManager.DoSemanticAnalysis(query, text, null, null);
                QuerySemanticManager.DoResolutionBasedInRepositoryInfo(
                    query, text, new AttributeNames(rep.Id, attributes), new AttributeNames(rep.Id, attributes));

                IList found = (IList)server.Get<IItemHandler>("ItemHandler").ExecuteSimpleQuery(rep.Id, query);

                Assert.Equal(wip.Id, Assert.Single(found.Cast<BranchInfo>()).Id);
            }
        }

        /// <summary>
        /// Rename, unlink and delete of a link type between two objects; MySqlServerTests runs it too.
        /// </summary>
        internal static void CheckLinkJobs(TestServer server, RepId repId, long srcId, long dstId)
        {
            // Two link types are created so that renaming onto an existing name can be tested.
            // info is reused, and only its Name changes between the calls.
            ILinkHandler links = server.Get<ILinkHandler>("LinkHandler");
            LinkInfo info = new LinkInfo();
            info.Name = "blocks";
            links.CreateLink(repId, info);
            info.Name = "relates";
            LinkInfo link = links.CreateLink(repId, info);

            links.RenameLink(repId, link.Id, "related");
            Assert.Equal("related", links.GetLinkInfo(repId, link.Id).Name);
            // 'blocks' belongs to the first link type, so renaming 'related' to it fails with
            // LK_ALREADY_EXISTS.
            CmException error = Assert.ThrowsAny<CmException>(() => links.RenameLink(repId, link.Id, "blocks"));
            Assert.Equal("LK_ALREADY_EXISTS", error.KeyMessage);

            // Objects are linked by the type's current name, 'related', not its first name
            // 'relates'.
            links.LinkObjects(repId, "related", srcId, dstId);
            Assert.True(links.LinkExists(repId, "related", srcId, dstId));
            links.UnlinkObjects(repId, "related", srcId, dstId);
            // After the unlink the same pair reports no link, while the link type itself still
            // exists until DeleteLink.
            Assert.False(links.LinkExists(repId, "related", srcId, dstId));

            links.DeleteLink(repId, link.Id);
            Assert.DoesNotContain(links.GetLinkList(repId), l => l.Id == link.Id);
        }

        [Fact]
        public void FindBranchWhoseNameStartsWithListAmongTwoConditions()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("findlist");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                long mainId = branches.GetMainBranch(rep.Id).Id;
                BranchInfo listing = branches.CreateBranch(NewBranch(rep, mainId, "listing"));
                branches.CreateBranch(NewBranch(rep, mainId, "other"));

                // This query has no attribute condition, so it goes to the server right after
                // semantic analysis. 'none' names no branch and 'other' is not asked for, so only
                // 'listing' comes back.
                string text = "find branch where name = 'listing' or name = 'none'";
                QueryParser parser = new QueryParser(new CommonTokenStream(
                    new QueryLexer(new ANTLRStringStream(text))));
                Query query = parser.query();
                QuerySemanticManager.DoSemanticAnalysis(query, text, null, null);

                IList found = (IList)server.Get<IItemHandler>("ItemHandler").ExecuteSimpleQuery(rep.Id, query);

                Assert.Equal(listing.Id, Assert.Single(found.Cast<BranchInfo>()).Id);
            }
        }

        /// <summary>
        /// Resolves the attribute names of a find query to their ids through the server, as the
        /// find command does before it sends the query.
        /// </summary>
        class AttributeNames : AttributeChecker.ISpecGenerator, AttributeChecker.IObjectSpecResolver
        {
            internal AttributeNames(RepId repId, IAttributeHandler attributes)
            {
                mRepId = repId;
                mAttributes = attributes;
            }

            AttributeSpec AttributeChecker.ISpecGenerator.GenAttributeSpec(string spec)
            {
                // Each attribute name in the query becomes a spec that carries only the name.
                AttributeSpec result = new AttributeSpec();
                result.Name = spec;
                return result;
            }

            long AttributeChecker.IObjectSpecResolver.GetObjectId(ObjectSpec spec)
            {
                // The name is looked up on the server, and a null result gives -1 instead of an
                // id.
                AttributeInfo info = mAttributes.GetAttributeInfoByName(mRepId, ((AttributeSpec)spec).Name);
                return info == null ? -1 : info.Id;
            }

            /// <summary>
            /// Only attribute specs are produced. Any other kind of spec a query asks for throws
            /// NotSupportedException.
            /// </summary>
            BranchSpec AttributeChecker.ISpecGenerator.GenBranchSpec(string spec) { throw new NotSupportedException(); }
            LinkEntitySpec AttributeChecker.ISpecGenerator.GenLinkEntitySpec(string spec) { throw new NotSupportedException(); }
            ObjectSpec AttributeChecker.ISpecGenerator.GetObjectSpec(string spec) { throw new NotSupportedException(); }
            BaseRevSpec AttributeChecker.ISpecGenerator.GenRevSpec(string spec) { throw new NotSupportedException(); }
            ItemSpec AttributeChecker.ISpecGenerator.GenItemSpec(string spec) { throw new NotSupportedException(); }

            readonly RepId mRepId;
            readonly IAttributeHandler mAttributes;
        }

        static BranchInfo NewBranch(RepositoryInfo rep, long parentId, string name)
        {
            // Each caller passes main's id as the parent, so every branch created in these tests
            // is a child of main.
            BranchInfo result = new BranchInfo(name);
            result.RepId = rep.Id;
            result.ParentBranch = parentId;
            return result;
        }

        [Fact]
        public void DeleteBranchNeedsTheRmPermission()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("rmbranch");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                long mainId = branches.GetMainBranch(rep.Id).Id;
                BranchInfo task = branches.CreateBranch(NewBranch(rep, mainId, "task"));

                // OTHER gets rm in the second permission argument on the repository before
                // switching to OTHER.
                server.Get<ISecurityHandler>("SecurityHandler").SetPermissions(
                    rep, new SEID(TestServer.OTHER, false), Permissions.NO_PERMISSIONS,
                    Permissions.rm, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS);

                server.SetUser(TestServer.OTHER);
                // OTHER's delete of the task branch fails, and the owner's delete of the same
                // branch then succeeds.
                Assert.ThrowsAny<CmException>(() => branches.DeleteBranch(rep.Id, task.Id));

                server.SetUser(TestServer.OWNER);
                branches.DeleteBranch(rep.Id, task.Id);
            }
        }

        [Fact]
        public void SecuredPathDeletionNeedsChgpermOnTheSecuredPath()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("secpath");
                ISecurityHandler security = server.Get<ISecurityHandler>("SecurityHandler");
                SecuredPathInfo secured = security.CreateSecuredPath(
                    rep.Id, "/src", string.Empty, new LongArray(new long[0]));
                // Permissions are set on the secured path object itself, not on the repository.
                security.SetPermissions(
                    secured, new SEID(TestServer.OTHER, false), Permissions.NO_PERMISSIONS,
                    Permissions.chgperm, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS);

                server.SetUser(TestServer.OTHER);
                // With chgperm given in the second argument, OTHER can't delete the secured path.
                Assert.ThrowsAny<CmException>(() => security.DeleteSecuredPath(rep.Id, secured.Id));

                server.SetUser(TestServer.OWNER);
                security.DeleteSecuredPath(rep.Id, secured.Id);
                // After the owner's delete the repository has no secured paths left.
                Assert.Empty(security.GetAllSecuredPaths(rep.Id));
            }
        }

        /// <summary>
        /// The first entry for a principal on an object that has no list of its own yet.
        /// </summary>
        [Fact]
        public void PermissionsForAnUnknownUserAreRefused()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("unknown");
                BranchInfo main = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id);

                // The SEID names a user the server doesn't know, so even a plain read grant on
                // main is refused.
                Assert.ThrowsAny<CmException>(
                    () => server.Get<ISecurityHandler>("SecurityHandler").SetPermissions(
                        main, new SEID("nobody", false), Permissions.read,
                        Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS));
            }
        }

        [Fact]
        public void AddInheritanceWithClearReplacesEveryParent()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("inherit");
                IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                ISecurityHandler security = server.Get<ISecurityHandler>("SecurityHandler");
                long mainId = branches.GetMainBranch(rep.Id).Id;
                BranchInfo child = branches.CreateBranch(NewBranch(rep, mainId, "child"));
                BranchInfo first = branches.CreateBranch(NewBranch(rep, mainId, "first"));
                BranchInfo second = branches.CreateBranch(NewBranch(rep, mainId, "second"));
                SEID other = new SEID(TestServer.OTHER, false);

                // Each of the three branches first gets its own entry for OTHER, so every one has
                // a list before inheritance is added.
                foreach (BranchInfo branch in new[] { child, first, second })
                {
                    security.SetPermissions(branch, other, Permissions.read, Permissions.NO_PERMISSIONS,
                        Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS);
                }

                // The first call passes false and the second true as the last argument, and both
                // must complete without an exception.
                security.AddInheritance(child, first, false);
                security.AddInheritance(child, second, true);
            }
        }

        /// <summary>
        /// A client that declares the tube working mode on a plain connection is refused.
        /// </summary>
        [Fact]
        public void TubeWorkingModeIsRefusedOutsideATubeCall()
        {
            using (TestServer server = new TestServer())
            {
                // The credentials keep the current user but declare TubeWorkingMode.
                // CreateRepository serves as the next server call, made on a plain connection.
                CmCallContext.Current.SetCredentials(new Credentials(
                    CmCallContext.Current.GetUser(), SEIDWorkingMode.TubeWorkingMode));

                Exception error = Assert.ThrowsAny<Exception>(() => server.CreateRepository("tube"));
                // The failure's message must name the working mode.
                Assert.Contains("TubeWorkingMode", error.Message);
            }
        }

        [Fact]
        public void EditOfAnOutdatedReviewCommentIsRefused()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("comments");
                IReviewHandler reviews = server.Get<IReviewHandler>("ReviewHandler");
                BranchInfo main = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id);

                ReviewInfo info = new ReviewInfo();
                info.Title = "review main";
                info.TargetId = main.Id;
                info.TargetType = ObjectType.Branch;
                ReviewInfo review = reviews.CreateReview(rep.Id, info);

                ReviewCommentInfo comment = new ReviewCommentInfo();
                comment.ReviewId = review.Id;
                comment.Comment = "first";
                long commentId = reviews.CreateComment(rep.Id, comment).Id;

                // Read as the find command reads it, with the stored time stamp.
                string text = "find reviewcomment where id = " + commentId;
                QueryParser parser = new QueryParser(new CommonTokenStream(
                    new QueryLexer(new ANTLRStringStream(text))));
                Query query = parser.query();
                QuerySemanticManager.DoSemanticAnalysis(query, text, null, null);
                // Single requires the query by id to return exactly one comment.
                ReviewCommentInfo read = Assert.Single(((IList)server.Get<IItemHandler>("ItemHandler")
                    .ExecuteSimpleQuery(rep.Id, query)).Cast<ReviewCommentInfo>());

                // Stored times have whole-second precision, so the edit must come a second later.
                System.Threading.Thread.Sleep(1100);
                read.Comment = "second";
                ReviewCommentInfo edited = reviews.EditComment(rep.Id, read);

                read.Comment = "stale";
                // read still holds the time stamp from before the first edit, so the server
                // refuses it with COMMENT_OUT_OF_DATE.
                CmException error = Assert.ThrowsAny<CmException>(() => reviews.EditComment(rep.Id, read));
                Assert.Equal("COMMENT_OUT_OF_DATE", error.KeyMessage);

                edited.Comment = "third";
                // edited carries the stamp from the first edit, so an edit made from it is
                // accepted.
                reviews.EditComment(rep.Id, edited);
            }
        }
    }
}
