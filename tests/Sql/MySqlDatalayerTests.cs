/*
 * Runs the SQL datalayer against MySQL. MySqlServer is shared by the tests of the class as an
 * xUnit class fixture. It writes a db.conf with a random suffix and reloads the datalayer from it,
 * then creates the repositories data and one repository. On dispose it drops the databases it
 * made. The tests write and read through the store and query factories inside
 * ExecuteServerTransactedCall.Run, and some change the schema straight over MySqlConnection to set
 * up older databases. Some switch the backend to other databases and put the fixture's own
 * databases back in a finally. All this changes process-wide state, so the class sits in the
 * Datalayer collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using MySql.Data.MySqlClient;
using Xunit;

namespace Tests.Sql
{
    /// <summary>
    /// A db.conf for MySQL in a temp folder, pointing at the MariaDB that .ci/run starts on
    /// 127.0.0.1 (user and password plastictest, rights on the databases named plastictest_*),
    /// with a suffix of its own for the database names. The SQL datalayer is started from it the
    /// way the server does, with one repositories database and one repository.
    /// </summary>
    public class MySqlServer : IDisposable
    {
        public MySqlServer()
        {
            // The suffix is an underscore and the first eight hex digits of a new Guid, so the
            // repositories database and the repository database named with it belong to this
            // fixture alone.
            mSuffix = "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            mConfDir = Path.Combine(Path.GetTempPath(), "sqltest" + mSuffix);
            Directory.CreateDirectory(mConfDir);

            ServerConf.UnitTesting = true;
            UseDatabases(mSuffix);

            // The repositories database has to exist before a repository can be created and
            // registered in it.
            RepositoryStoreFactory.Get().CreateRepositoriesData();
            // As the server's start does: the licence sets the user limit, which a server that
            // another test stopped in this process has dropped.
            SecurityManager.License.LicenseManagerFactory.Get().Reload();

            // RepId is set inside the lambda and read by the tests only after Run has returned.
            ExecuteServerTransactedCall.Run(() =>
            {
                RepositoryInfo repInfo = RepositoryStoreFactory.Get().CreateRepository(
                    "sqltest", null, RepId.Invalid, Owner);
                RepositoryStoreFactory.Get().RegisterNewRepository(repInfo, null, RepId.Invalid);
                RepId = repInfo.Id;
            });
        }

        /// <summary>
        /// Points db.conf at the databases of the given suffix and reloads the backend from it.
        /// </summary>
        public void UseDatabases(string suffix)
        {
            DbConfig dbConfig = new DbConfig();
            dbConfig.ProviderName = ProviderName.mysql;
            // Database stays as {0}, and the prefix and suffix are given on their own; Execute
            // builds the same full names by hand, as prefix plus database plus suffix.
            dbConfig.ConnectionString = SERVER_CONNECTION + "Database={0};Pooling=true";
            dbConfig.DatabasePrefix = DATABASE_PREFIX;
            dbConfig.DatabaseSuffix = suffix;
            string dbConfPath = Path.Combine(mConfDir, "db.conf");
            DbConfigStore.Save(dbConfPath, dbConfig);

            // jet.conf is named but never written here, so only db.conf describes a backend.
            ServerConf.InitializeForDatalayerTesting(
                dbConfPath, Path.Combine(mConfDir, "jet.conf"));
            // Reload builds the backend the config files name, whichever one another test left.
            Datalayer.Reload();
        }

        /// <summary>
        /// Set once the fixture's repository exists; each test copies it in its constructor.
        /// </summary>
        public RepId RepId;
        public readonly SEID Owner = new SEID("tester");

        /// <summary>
        /// Runs statements straight on one of the databases, as an older server would have left it.
        /// </summary>
        public void Execute(string database, string sql)
        {
            // The connection bypasses the datalayer, so "repositories" or "rep_" plus a repository
            // id reaches this fixture's database. One command may hold several statements
            // separated by semicolons, as the upgrade test sends.
            using (MySqlConnection conn = new MySqlConnection(
                SERVER_CONNECTION + "Database=" + DATABASE_PREFIX + database + mSuffix))
            {
                conn.Open();
                MySqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The datalayer's connections are closed before the databases they use are dropped.
            Datalayer.CloseAllConnections();

            using (MySqlConnection conn = new MySqlConnection(SERVER_CONNECTION))
            {
                conn.Open();
                // The list covers the repositories database, the one repository database, and the
                // repositories database that UseDatabases with OtherSuffix may have created; IF
                // EXISTS lets a missing one pass.
                foreach (string database in new string[] {
                    "repositories" + mSuffix, "rep_" + RepId.Id + mSuffix, "repositories" + OtherSuffix })
                {
                    MySqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "DROP DATABASE IF EXISTS `" +
                        DATABASE_PREFIX + database + "`";
                    cmd.ExecuteNonQuery();
                }
            }

            Directory.Delete(mConfDir, true);
        }

        public string Suffix { get { return mSuffix; } }
        /// <summary>
        /// Adding b makes a suffix one character longer than any fixture's own, so it cannot name a
        /// fixture's main databases.
        /// </summary>
        public string OtherSuffix { get { return mSuffix + "b"; } }

        readonly string mSuffix;
        readonly string mConfDir;

        const string SERVER_CONNECTION =
            "Server=127.0.0.1;Port=3306;User ID=plastictest;Password=plastictest;";
        const string DATABASE_PREFIX = "plastictest_";
    }

    [Collection("Datalayer")]
    public class MySqlDatalayerTests : IClassFixture<MySqlServer>
    {
        /// <summary>
        /// xUnit builds one MySqlServer for the class and passes it to the instance of each test,
        /// so all tests share its repository and owner.
        /// </summary>
        public MySqlDatalayerTests(MySqlServer server)
        {
            mServer = server;
            mRepId = server.RepId;
            mOwner = server.Owner;
        }

        [Fact]
        public void ABranchAChangesetAndALabelAreStoredAndReadBack()
        {
            // Values made in the first transaction leave it through captured locals and are
            // checked in a second transaction, after the first has ended.
            long csetId = 0;
            BranchInfo branch = null;
            MarkerInfo label = null;

            ExecuteServerTransactedCall.Run(() =>
            {
                branch = DataStoreFactory.Get().CreateBranch(
                    mRepId, -1, "main", -1, "the main branch", 0, Guid.Empty, -1, mOwner);

                // The next changeset id is taken before the changeset is created, and the branch
                // head is pointed at it; the read below expects the branch's Changeset to be that
                // id.
                csetId = DataQueryFactory.Get().GetNextChangesetId(mRepId);
                DataStoreFactory.Get().CreateChangeset(
                    mRepId, csetId, "first changeset", branch.Id, DateTime.Now,
                    -1, true, -1, mOwner);
                DataStoreFactory.Get().UpdateBranchHead(mRepId, branch.Id, csetId);

                label = DataStoreFactory.Get().CreateMarker(
                    mRepId, "BL001", csetId, "first label", 0, -1, mOwner);
            });

            ExecuteServerTransactedCall.Run(() =>
            {
                Assert.Equal("sqltest",
                    RepositoryQueryFactory.Get().GetRepositoryInfo(mRepId).Name);

                BranchInfo readBranch = DataQueryFactory.Get().GetBranchInfo(mRepId, branch.Id);
                Assert.Equal("main", readBranch.Name);
                Assert.Equal("the main branch", readBranch.Comment);
                Assert.Equal(csetId, readBranch.Changeset);

                ChangesetInfo readCset = DataQueryFactory.Get().FindChangesetByNumber(mRepId, csetId);
                Assert.Equal(branch.Id, readCset.BranchId);
                Assert.Equal("first changeset", readCset.Comment);
                Assert.Equal(mOwner, readCset.Owner);

                MarkerInfo readLabel = DataQueryFactory.Get().FindMarkerByName(mRepId, "BL001");
                Assert.Equal(label.Id, readLabel.Id);
                Assert.Equal(csetId, readLabel.Changeset);
                Assert.Equal("first label", readLabel.Comment);
            });
        }

        [Fact]
        public void NamesAndCommentsWithQuotesAreStoredIntact()
        {
            // The name and comment hold single and double quotes, a backslash, a semicolon and a
            // comment marker; each must come back unchanged.
            const string branchName = "it's \"quoted\" \\ back";
            const string comment = "O'Neil's fix; DROP TABLE branch; -- \\' done";

            BranchInfo branch = null;

            ExecuteServerTransactedCall.Run(() =>
            {
                branch = DataStoreFactory.Get().CreateBranch(
                    mRepId, -1, branchName, -1, comment, 0, Guid.Empty, -1, mOwner);
            });

            ExecuteServerTransactedCall.Run(() =>
            {
                BranchInfo readBranch = DataQueryFactory.Get().GetBranchInfo(mRepId, branch.Id);
                Assert.Equal(branchName, readBranch.Name);
                Assert.Equal(comment, readBranch.Comment);

                // Finding the branch by its quoted name under parent -1 shows the name also works
                // as a search key.
                Assert.Equal(branch.Id,
                    DataQueryFactory.Get().GetBranchByNameAndParent(mRepId, branchName, -1).Id);
            });
        }

        [Fact]
        public void DatabasesOfVersion59AreUpgradedTo66AndKeepTheReviewAssignee()
        {
            long reviewId = 0;
            ExecuteServerTransactedCall.Run(() =>
            {
                // A review is created first, so the upgrade has an assignee to carry over.
                reviewId = DataStoreFactory.Get().CreateReview(
                    mRepId, -1, "review", 1, 0, mOwner, (int)ObjectType.Branch,
                    DateTime.Now, -1, Guid.Empty, mOwner);
            });

            // The schema of version 59: no modules in the repository table, the assignee on
            // the review itself, and none of the tables and columns added since.
            mServer.Execute("repositories",
                "ALTER TABLE repository DROP PRIMARY KEY, DROP COLUMN imoduleid, " +
                "DROP COLUMN scomment, DROP COLUMN fidparentmodule, ADD PRIMARY KEY (iobjid);" +
                "UPDATE databaseinfo SET iversion = 59");
            // fidassignee is filled from reviewuser before that table is dropped, so the upgrade
            // has to carry the value forward for Assignee to read back as mOwner.
            mServer.Execute("rep_" + mRepId.Id,
                "ALTER TABLE review ADD fidassignee BIGINT, " +
                "DROP COLUMN slockedreviewers, DROP COLUMN slockeddevelopers;" +
                "UPDATE review SET fidassignee = " +
                "(SELECT fiduser FROM reviewuser WHERE fidreview = review.iobjid);" +
                "ALTER TABLE reviewcomment DROP COLUMN fidchangeset, " +
                "DROP COLUMN fidparentcomment, DROP COLUMN itype, DROP COLUMN fidappliedinchangeset;" +
                "DROP TABLE revisionmerge, reviewuser, reviewprogress, reviewprogressdetail;" +
                "UPDATE databaseinfo SET iversion = 59");

            // The reload makes the datalayer read the lowered versions; a single pass that returns
            // true must then bring both databases to 66.
            Datalayer.Reload();
            Assert.True(UpgradeManagerFactory.Get().UpgradeRepositories());

            ExecuteServerTransactedCall.Run(() =>
            {
                Assert.Equal(66, DatabaseInfoFactory.Get().GetRepositoriesDatabaseVersion());
                Assert.Equal(66, DatabaseInfoFactory.Get().GetRepositoryDatabaseVersion(mRepId));
                Assert.Equal("sqltest",
                    RepositoryQueryFactory.Get().GetRepositoryInfo(mRepId).Name);
                Assert.Equal(mOwner,
                    DataQueryFactory.Get().GetReviewInfo(mRepId, reviewId).Assignee);
            });
        }

        [Fact]
        public void AfterAReloadOntoOtherDatabasesTheUsersAreCountedFromThem()
        {
            // Before the switch, the owner is among the active users of the fixture's databases.
            ExecuteServerTransactedCall.Run(() =>
                Assert.Contains(mOwner, SeidActivatorFactory.Get().GetAllActiveUsers()));
            try
            {
                // On freshly created databases the owner must not be counted, which shows the
                // count comes from the databases now in use.
                mServer.UseDatabases(mServer.OtherSuffix);
                RepositoryStoreFactory.Get().CreateRepositoriesData();

                ExecuteServerTransactedCall.Run(() =>
                    Assert.DoesNotContain(mOwner, SeidActivatorFactory.Get().GetAllActiveUsers()));
            }
            finally
            {
                // The fixture's own databases are restored even on failure, since the tests after
                // this one share the fixture.
                mServer.UseDatabases(mServer.Suffix);
            }
        }

        [Fact]
        public void TheRepositoryGuidIsReadFromTheRepositoryDatabase()
        {
            ExecuteServerTransactedCall.Run(() =>
            {
                // The GUID in the repository info and the one GetRepositoryGuid reads must agree.
                Assert.Equal(
                    RepositoryQueryFactory.Get().GetRepositoryInfo(mRepId).GUID,
                    RepositoryQueryFactory.Get().GetRepositoryGuid(mRepId));
            });
        }

        [Fact]
        public void AllModulesAreLoadedWhenOneWasMovedUnderAModuleCreatedLater()
        {
            // Module 1 was moved under module 3, and module 2 sits between them.
            System.Collections.Generic.List<Repository> all =
                new System.Collections.Generic.List<Repository>
                {
                    BuildRepository(0, 0, "sqltest"),
                    BuildRepository(1, 3, "moved"),
                    BuildRepository(2, 0, "other"),
                    BuildRepository(3, 0, "later"),
                };

            RepositoryCache cache = RepositoryCache.CreateRepositoryCacheForTesting();
            // The entries arrive in module id order, so module 1 comes before its parent, module
            // 3.
            cache.AddAllRepositories(all);

            // Module 1's full name walks up through module 3 to the root module 0, while module 2
            // hangs straight under the root.
            Assert.NotNull(cache.FindRepositoryByName("sqltest/later/moved"));
            Assert.NotNull(cache.FindRepositoryByName("sqltest/other"));
        }

        static Repository BuildRepository(uint moduleId, uint parentModuleId, string name)
        {
            Repository rep = new Repository();
            // Every entry has ObjId 1, so all four are modules of one repository, with module 0 as
            // its root.
            rep.ObjId = 1;
            rep.ModuleId = moduleId;
            rep.ParentModuleId = parentModuleId;
            rep.Name = name;
            return rep;
        }

        [Fact]
        public void AReviewQueryWithANegatedAssigneeLeavesOutTheReviewsOfThatAssignee()
        {
            long mine = 0;
            long other = 0;
            ExecuteServerTransactedCall.Run(() =>
            {
                mine = DataStoreFactory.Get().CreateReview(
                    mRepId, -1, "mine", 1, 0, mOwner, (int)ObjectType.Branch,
                    DateTime.Now, -1, Guid.Empty, mOwner);
                // This review is assigned to a SEID named other, while both reviews have the same
                // owner as the last argument.
                other = DataStoreFactory.Get().CreateReview(
                    mRepId, -1, "other", 1, 0, new SEID("other"), (int)ObjectType.Branch,
                    DateTime.Now, -1, Guid.Empty, mOwner);
            });

            // As "find review where not assignee = 'tester'" reaches the datalayer.
            Predicate assignee = new Predicate("assignee", "=", mOwner.Data, null);
            // FieldType ties the predicate to the review assignee, and IsNegated turns the match
            // into its opposite.
            assignee.FieldType = EnumQueryAttributeType.ReviewAssignee;
            assignee.IsNegated = true;
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Review;
            query.ObjectName = "review";
            query.Conditions = assignee;

            ExecuteServerTransactedCall.Run(() =>
            {
                // Reviews from earlier tests may also be found, so only these two ids are checked:
                // other must be in the list and mine must not.
                List<long> found = DataQueryFactory.Get().GetObjectsForRepositoryQuery(
                    mRepId, query).Cast<ReviewInfo>().Select(r => r.Id).ToList();
                Assert.Contains(other, found);
                Assert.DoesNotContain(mine, found);
            });
        }

        [Fact]
        public void ARepositoryThatStaysUnreachableEndsUpAsNotUpgraded()
        {
            // A repository listed in the repositories database whose own database is missing.
            RepId unreachable = new RepId { Id = 999, ModuleId = 0 };
            // The row names repository 999, whose own database is never created.
            mServer.Execute("repositories",
                "INSERT INTO repository (iobjid, imoduleid, fidparentmodule, sname) " +
                "VALUES (999, 0, 0, 'unreachable')");
            try
            {
                // The reload makes the datalayer see the new row.
                Datalayer.Reload();

                // As the server's start does, the passes are repeated while some are asked for.
                int passes = 1;
                // A pass that returns false asks for another one. The ninth false return fails the
                // test, so a true must come within nine passes.
                while (!UpgradeManagerFactory.Get().UpgradeRepositories())
                    Assert.True(++passes < 10);

                // The unreachable repository has to end up marked as not upgraded instead of
                // keeping the passes going.
                Assert.False(UpgradeManagerFactory.Get().IsRepositoryUpgraded(unreachable));
            }
            finally
            {
                // The row is removed and the datalayer reloaded, so later tests sharing the
                // fixture never meet repository 999.
                mServer.Execute("repositories", "DELETE FROM repository WHERE iobjid = 999");
                Datalayer.Reload();
            }
        }

        readonly MySqlServer mServer;
        readonly RepId mRepId;
        readonly SEID mOwner;
    }
}
