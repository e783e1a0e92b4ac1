/*
 * Runs the loader's jetconvert shrink command on a Jet store holding a branch comment, a changeset
 * comment and one revision data blob, then inspects the copied blob files. JetStore provides the
 * store and ConsoleScope captures the loader's console while it runs. The first run must exit with
 * 0 and copy only the two comments; a second run into the now non-empty destination must exit with
 * 1. The test class is in the "ServerConf" collection, so it does not run alongside the other
 * tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Loader;
using DatalayerFs;
using Tests.Jet;
using Xunit;

namespace Tests.Loader
{
    [Collection("ServerConf")]
    public class JetConvertTests
    {
        /// <summary>
        /// Shrink copies the blobs of the metadata objects (here the branch and changeset comments)
        /// to an empty folder and leaves the revision data out.
        /// </summary>
        [Fact]
        public void ShrinkKeepsMetadataBlobsAndDropsRevisionData()
        {
            // ConsoleScope keeps the loader's console output out of the test runner's console.
            using (JetStore jet = new JetStore())
            using (new ConsoleScope())
            {
                RepositoryInfo rep = RepositoryStoreFactory.Get().CreateRepository(
                    "shrinkrep", null, RepId.Invalid, jet.Owner);
                RepositoryStoreFactory.Get().RegisterNewRepository(rep, null, RepId.Invalid);

                IDataStore store = DataStoreFactory.Get();
                BranchInfo main = store.CreateBranch(
                    rep.Id, 0, "main", -1, "the main branch", 0, Guid.Empty, -1, jet.Owner);
                store.CreateChangeset(
                    rep.Id, 0, "first changeset", main.Id, DateTime.UtcNow, -1, true, -1, jet.Owner);

                // Revision data for object 5000, stored in the database as its single last
                // segment.
                ObjectData fileData = new ObjectData();
                fileData.FIdObject = 5000;
                fileData.Segment = 0;
                fileData.DataType = RevisionDataType.DataInDB;
                fileData.bLast = true;
                fileData.Data = Encoding.UTF8.GetBytes("revision content");
                DataStoreFactory.GetBlobStore().SaveFilesData(rep.Id, new List<ObjectData>() { fileData });
                jet.Reopen();

                // The blobs folder is the folder holding the repository's blob index file.
                string blobsDir = Path.GetDirectoryName(
                    new StorageFilePaths(jet.JetPath, null, string.Empty, string.Empty)
                        .GetRepositoryBlobIndexFile(0, rep.Id));
                // A random name that is not created here, so the destination is empty for the
                // first run.
                string destination = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                try
                {
                    Assert.Equal(0, LoaderApp.Main(new string[] {
                        "jetconvert", "shrink", "--blobssource=" + blobsDir,
                        "--blobsdestination=" + destination }));

                    // Index header 10 plus two 21-byte entries: 10 + 42 = 52, one entry per
                    // comment and none for the revision data.
                    Assert.Equal(10 + 2 * 21, JetStore.GetStoredLength(Path.Combine(destination, "blobs.idx")));
                    string data = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(destination, "blobs.dat")));
                    Assert.Contains("the main branch", data);
                    Assert.Contains("first changeset", data);
                    Assert.DoesNotContain("revision content", data);

                    // The destination must be empty.
                    Assert.Equal(1, LoaderApp.Main(new string[] {
                        "jetconvert", "shrink", "--blobssource=" + blobsDir,
                        "--blobsdestination=" + destination }));
                }
                finally
                {
                    // Removes the destination that the shrink run created.
                    Directory.Delete(destination, true);
                }
            }
        }
    }
}
