/*
 * Serves revision content for the web API, either as a stream or as a temporary file path. Each
 * revision is looked up first and its changeset tree node loaded under the caller's SEID, and the
 * kind of revision then picks the output: a fixed message for symlinks, a text listing for
 * directories and xlinks, a metadata summary for binary files, and the real content for text files
 * up to MAX_TRANSFERRABLE_SIZE. Raw stream requests skip the binary summary and the size limit.
 * Generated text is turned into an in-memory ASCII stream, or written to a temp file, while real
 * content is written to a temp file by DataFromDB.
 */
using System;
using System.IO;
using System.Net.Mime;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using Codice.Client.Common.Threading;
using Codice.Client.Common;

using WebAdmin.WebApi.Controllers.Config;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class RevisionsQuery : IRevisionsQuery
    {
        /// <summary>
        /// Non-raw download: binaries are summarized and large text files replaced by a notice.
        /// </summary>
        Stream IRevisionsQuery.GetData(
            RepId repId, int revisionId, SEID seid)
        {
            return OpenRevisionDownloadStream(repId, revisionId, seid, false);
        }

        /// <summary>
        /// Raw download: any file revision streams its real bytes whatever its type or size.
        /// </summary>
        Stream IRevisionsQuery.GetRaw(
            RepId repId, int revisionId, SEID seid)
        {
            return OpenRevisionDownloadStream(repId, revisionId, seid, true);
        }

        /// <summary>
        /// Returns the path of a temp file, or null when the revision is not found, is a symlink,
        /// or is a text file larger than MAX_TRANSFERRABLE_SIZE. The caller owns the returned file
        /// and must delete it.
        /// </summary>
        public static string GetRevisionContentFile(RepId repId, int revisionId, string extension, SEID seid)
        {
            RevisionInfo revision = ObjectFinder.FindRevision(repId, revisionId, seid);

            if (revision == null)
                return null;

            if (revision.Type == EnumRevisionType.enSymLink) {
                return null;
            }
            TreeNode node = AuthenticatedCall.Run(seid,
                () => GetItemHandler().GetChangesetTreeForRevision(
                                        repId,
                                        revisionId,
                                        TreeOptions.None).Data);

            // Directories and xlinks are checked before the binary case, so an xlink node yields a
            // listing rather than a summary.
            if (IsDirectory(node)) {
                return CreateMetadataFile(() => BuildDirectoryContentsText(node));
            }

            if (revision.Type == EnumRevisionType.enBinaryFile)
            {
                return CreateMetadataFile(() => BuildBinaryFileText(node, seid));
            }

            if (node.RevInfo.Size > MAX_TRANSFERRABLE_SIZE)
                return null;

            // The extension is passed on so the temp file gets it.
            return AuthenticatedCall.Run(seid, () => DataFromDB.WriteToTemporaryFileWithExtension(
                    repId, node.RevInfo.Id, extension), true);
        }

        private Stream OpenRevisionDownloadStream(
            RepId repId, int revisionId, SEID seid, bool isRaw)
        {
            RevisionInfo revision = ObjectFinder.FindRevision(repId, revisionId, seid);

            if (revision == null)
                return null;

            TreeNode node = AuthenticatedCall.Run(seid,
                () => GetItemHandler().GetChangesetTreeForRevision(
                                        repId,
                                        revision.Id,
                                        TreeOptions.None).Data);

            // Symlinks are handled before the directory check and before the raw flag, so even a
            // raw request gets the fixed message.
            if (revision.Type == EnumRevisionType.enSymLink)
            {
                return BuildSymlinkStream(node);
            }

            if (IsDirectory(node))
            {
                return BuildDirectoryStream(node);
            }

            // Raw requests return here, before the binary and size checks below can apply.
            if(isRaw)
            {
                return BuildRevisionStream(repId, seid, node);
            }

            if (revision.Type == EnumRevisionType.enBinaryFile)
            {
                return BuildBinaryStream(node, seid);
            }

            // Files of exactly MAX_TRANSFERRABLE_SIZE bytes still stream; only larger ones get the
            // notice.
            if (revision.Size > MAX_TRANSFERRABLE_SIZE)
            {
                return GetStreamFromText(
                        "Not prepared to get the content of big files yet, sorry :(");
            }

            return BuildRevisionStream(repId, seid, node);
        }

        private static Stream BuildRevisionStream(RepId repId, SEID seid, TreeNode node)
        {
            // A null path means the content could not be written, and the caller gets a null
            // stream.
            string temporaryFile = AuthenticatedCall.Run(
                seid, () => DataFromDB.WriteToTemporaryFile(repId, node.RevInfo.Id), true);

            if (temporaryFile == null)
            {
                return null;
            }

            // DeleteOnClose removes the temp file when the stream is disposed, so the consumer
            // must dispose the stream to free the disk space.
            return new FileStream(temporaryFile, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.DeleteOnClose);
        }

        private static Stream BuildDirectoryStream(TreeNode node)
        {
            return GetStreamFromText(BuildDirectoryContentsText(node));
        }

        private static Stream BuildBinaryStream(TreeNode node, SEID seid)
        {
            return GetStreamFromText(BuildBinaryFileText(node, seid));
        }

        private static Stream BuildSymlinkStream(TreeNode node)
        {
            return GetStreamFromText(
                "Not prepared to show symlink content yet, sorry :(");
        }

        /// <summary>
        /// Xlink nodes count as directories, so they are listed rather than downloaded.
        /// </summary>
        private static bool IsDirectory(TreeNode node)
        {
            if (node.RevInfo.Type == EnumRevisionType.enDirectory)
                return true;

            return XlinkTreeNode.IsXlinkNode(node);
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file first; it is then overwritten with the built
        /// text, and the caller must delete it.
        /// </summary>
        private static string CreateMetadataFile(Func<string> buildMetadata)
        {
            string temporaryFilePath = Path.GetTempFileName();

            File.WriteAllText(temporaryFilePath, buildMetadata());

            return temporaryFilePath;
        }

        /// <summary>
        /// Produces four lines: changeset, readable size, owner name and UTC modification time. The
        /// owner name is resolved under the caller's SEID.
        /// </summary>
        private static string BuildBinaryFileText(TreeNode node, SEID seid)
        {
            StringBuilder fileText = new StringBuilder();

            string ownerName = AuthenticatedCall.Run(
                            seid, () =>
                            GetSecurityHandler().GetNameFromSEID(node.RevInfo.Owner));

            fileText.AppendLine(string.Format("Changeset: {0}", node.RevInfo.Changeset));
            fileText.AppendLine(string.Format("Size: {0}",
                SizeConverter.ConvertToSizeString(node.RevInfo.Size)));
            fileText.AppendLine(string.Format("Created by: {0}", ownerName));
            fileText.AppendLine(string.Format("Date modified: {0} UTC", node.RevInfo.UtcTimeStamp));

            return fileText.ToString();
        }

        private static string BuildDirectoryContentsText(TreeNode tree)
        {
            // A null tree or one without children gives an empty listing.
            if (tree == null || !tree.HasChildren)
                return string.Empty;

            StringBuilder text = new StringBuilder();

            foreach (TreeNode childNode in tree.Children)
                text.AppendLine(BuildDirectoryChildLine(childNode));

            return text.ToString();
        }

        /// <summary>
        /// Files show their size in bytes before the name, for example "120 readme.txt"; other
        /// children are indented two spaces instead. An xlink child shows its changeset GUID and
        /// repository spec, with a "w" prefix when it is writable.
        /// </summary>
        private static string BuildDirectoryChildLine(TreeNode node)
        {
            if (node.RevInfo.Type == EnumRevisionType.enBinaryFile ||
                node.RevInfo.Type == EnumRevisionType.enTextFile)
            {
                return string.Format("{0} {1}", node.RevInfo.Size, node.Name);
            }

            if (!XlinkTreeNode.IsXlinkNode(node))
                return string.Format("  {0}", node.Name);

            Xlink xlink = XlinkTreeNode.GetXlink(node);

            return string.Format("  {0}Xlink -> cs:{1}@{2}",
                xlink.Writable ? "w" : string.Empty,
                xlink.ChangesetGuid,
                xlink.RepSpec);
        }

        private static Stream GetStreamFromText(string text)
        {
            // ASCII encoding turns any non-ASCII character, such as in a file name, into '?'.
            return new MemoryStream(Encoding.ASCII.GetBytes(text));
        }

        static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        static ISecurityHandler GetSecurityHandler()
        {
            return (ISecurityHandler)ServiceGarage.Get().FindExternalService("SecurityHandler");
        }

        const long MAX_TRANSFERRABLE_SIZE = 3145728; // 3MB
    }
}
