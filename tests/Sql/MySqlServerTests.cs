/*
 * Runs one end-to-end scenario on a local MySQL server. It builds a DbConfig, starts a TestServer
 * on it and creates a repository. It checks in two changesets, reads back the tree and file
 * content, then creates a branch and a label and runs the shared link-job checks. The finally
 * block reconnects with the same credentials and drops each schema matching this run's prefix and
 * suffix, so cleanup also runs when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using MySql.Data.MySqlClient;
using Tests.Server;
using Xunit;

namespace Tests.Sql
{
    /// <summary>
    /// The whole server on MySQL (a db.conf and no jet.conf), called through the client proxies;
    /// the databases it creates (prefix plastictest_, a suffix of its own) are dropped at the end.
    /// </summary>
    [Collection("ServerConf")]
    public class MySqlServerTests
    {
        [Fact]
        public void RepositoryChangesetsTreeBranchAndLabelOnMySql()
        {
            // Eight hex characters of a new Guid (e.g. "_3f9a0c1b") separate this run's databases
            // from others on the same server and let the cleanup select exactly them.
            string suffix = "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            DbConfig dbConfig = new DbConfig();
            dbConfig.ProviderName = ProviderName.mysql;
            // The {0} placeholder is left for the server to fill with each database name it builds
            // from prefix and suffix.
            dbConfig.ConnectionString = CONNECTION + "Database={0};Pooling=true";
            dbConfig.DatabasePrefix = "plastictest_";
            dbConfig.DatabaseSuffix = suffix;

            try
            {
                using (TestServer server = new TestServer(dbConfig: dbConfig))
                {
                    // Fails if the file-system datalayer was picked instead of the SQL one.
                    Assert.False(Datalayer.IsFsDatalayer);
                    RepositoryInfo rep = server.CreateRepository("onmysql");
                    IItemHandler items = server.Get<IItemHandler>("ItemHandler");
                    IBranchHandler branches = server.Get<IBranchHandler>("BranchHandler");
                    long mainId = branches.GetMainBranch(rep.Id).Id;

                    // Parent 0 starts the history; the second changeset builds on first, changing
                    // readme.txt and leaving other.txt as it was.
                    long first = new ChangesetBuilder(items, rep.Id, 0)
                        .Add("readme.txt", "hello\n").Add("other.txt", "other\n")
                        .CheckIn(mainId, "first").CreatedChangesetId;
                    long second = new ChangesetBuilder(items, rep.Id, first)
                        .Change("readme.txt", "hello again\n")
                        .CheckIn(mainId, "second").CreatedChangesetId;

                    TreeNode tree = items.GetChangesetTree(
                        rep.Id, second, "/", TreeOptions.Recursive).Data;
                    // Names are sorted first, so the order the tree returns its children in does
                    // not matter.
                    Assert.Equal(new[] { "other.txt", "readme.txt" },
                        tree.Children.Cast<TreeNode>().Select(n => n.Name).OrderBy(n => n));
                    Assert.Equal("hello again\n", ChangesetBuilder.ReadContent(items, rep.Id,
                        tree.Children.Cast<TreeNode>().Single(n => n.Name == "readme.txt").RevInfo));

                    BranchInfo task = new BranchInfo("task");
                    task.RepId = rep.Id;
                    task.ParentBranch = mainId;
                    task.Changeset = second;
                    task = branches.CreateBranch(task);
                    // The branch is read back with its full path under main.
                    Assert.Equal("/main/task", branches.GetBranchInfo(rep.Id, task.Id).Name);

                    IMarkerHandler markers = server.Get<IMarkerHandler>("MarkerHandler");
                    MarkerInfo label = new MarkerInfo();
                    label.Name = "BL001";
                    label.Changeset = second;
                    markers.CreateMarker(rep.Id, label);
                    Assert.Equal(second, markers.GetMarkerInfoByName(rep.Id, "BL001").Changeset);

                    ServerTests.CheckLinkJobs(server, rep.Id, mainId, task.Id);
                }
            }
            finally
            {
                using (MySqlConnection conn = new MySqlConnection(CONNECTION))
                {
                    conn.Open();
                    MySqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT schema_name FROM information_schema.schemata " +
                        "WHERE schema_name LIKE @suffix";
                    // In LIKE, the escaped underscore matches only a literal underscore while %
                    // matches anything, so only names starting "plastictest_" and ending with this
                    // suffix qualify.
                    cmd.Parameters.AddWithValue("@suffix", "plastictest\\_%" + suffix);
                    List<string> databases = new List<string>();
                    // Names are collected first because the connection cannot run the DROP
                    // commands while this reader is open.
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                        while (reader.Read())
                            databases.Add(reader.GetString(0));
                    foreach (string database in databases)
                        new MySqlCommand("DROP DATABASE `" + database + "`", conn).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// No Database key here, so the cleanup connects to the server without selecting a schema.
        /// </summary>
        const string CONNECTION =
            "Server=127.0.0.1;Port=3306;User ID=plastictest;Password=plastictest;";
    }
}
