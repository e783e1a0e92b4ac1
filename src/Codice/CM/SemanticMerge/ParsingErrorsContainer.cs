/*
 * Collects the parsing problems found in the merge contributors' trees, keeping one
 * ContributorParsingErrors each for base, source and destination. For each tree it records whether
 * the tree counts as unparsed or unrebuilt, plus a list of messages. It handles single-file trees
 * and trees whose root declaration is a MultiFileDeclaration, checking each child file of the
 * latter. The query methods count messages across contributors or report whether any contributor
 * carries an unparsed or unrebuilt flag.
 */
using System.Collections.Generic;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class ParsingErrorsContainer
    {
        // ReSharper disable once TooManyDependencies
        public ParsingErrorsContainer(
            TreeNode baseTree,
            TreeNode srcTree,
            TreeNode dstTree)
        {
            BaseErrors = GetContributorParsingErrors(baseTree);

            SrcErrors = GetContributorParsingErrors(srcTree);

            DstErrors = GetContributorParsingErrors(dstTree);
        }

        /// <summary>
        /// In this two-tree form BaseErrors stays null, which every query below tolerates.
        /// </summary>
        public ParsingErrorsContainer(
            TreeNode srcTree,
            TreeNode dstTree)
        {
            SrcErrors = GetContributorParsingErrors(srcTree);

            DstErrors = GetContributorParsingErrors(dstTree);
        }

        /// <summary>
        /// A contributor with a null container or a null message list adds 0. An unparsed,
        /// unrebuilt or childless file adds exactly 1, because those cases produce a single
        /// message.
        /// </summary>
        public int GetTotalItems()
        {
            var count = 0;

            count += GetErrorsCount(BaseErrors);

            count += GetErrorsCount(SrcErrors);

            return count + GetErrorsCount(DstErrors);
        }

        /// <summary>
        /// Checks source, then destination, then base, and returns on the first flag that is set.
        /// </summary>
        public bool HasUnparsedFiles()
        {
            if (SrcErrors != null)
            {
                if (SrcErrors.IsUnparsedFile)
                {
                    return true;
                }
            }

            if (DstErrors != null)
            {
                if (DstErrors.IsUnparsedFile)
                {
                    return true;
                }
            }

            if (BaseErrors != null)
            {
                if (BaseErrors.IsUnparsedFile)
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasUnrebuiltFiles()
        {
            if (SrcErrors != null)
            {
                if (SrcErrors.IsUnrebuiltFile)
                {
                    return true;
                }
            }

            if (DstErrors != null)
            {
                if (DstErrors.IsUnrebuiltFile)
                {
                    return true;
                }
            }

            if (BaseErrors != null)
            {
                if (BaseErrors.IsUnrebuiltFile)
                {
                    return true;
                }
            }

            return false;
        }

        public ContributorParsingErrors BaseErrors { get; private set; }

        public ContributorParsingErrors SrcErrors { get; private set; }

        public ContributorParsingErrors DstErrors { get; private set; }

        /// <summary>
        /// Fixed messages used in place of per-error messages when a whole file fails.
        /// </summary>
        const string UNPARSED_FILE = "Unparsed file";
        const string UNREBUILT_FILE = "Errors during structure recognition";
        const string FILE_WITHOUT_CHILDREN = "The tree file could not be built. Most likely the code is inside of an if clause.";

        static ContributorParsingErrors GetContributorParsingErrors(TreeNode node)
        {
            return new ContributorParsingErrors(
                IsUnparsed(node), IsUnrebuilt(node),
                GetParsingErrors(node));
        }

        /// <summary>
        /// The cases are checked in a fixed order, and the first match yields one fixed message:
        /// unparsed, then unrebuilt, then a file without children. Only otherwise are the file
        /// declarations' own error messages copied. A null node counts as unparsed and gets the
        /// unparsed message.
        /// </summary>
        static List<string> GetParsingErrors(TreeNode node)
        {
            List<string> parsingErrors = new List<string>();

            if (IsUnparsed(node))
            {
                parsingErrors.Add(UNPARSED_FILE);
                return parsingErrors;
            }

            if (IsUnrebuilt(node))
            {
                parsingErrors.Add(UNREBUILT_FILE);
                return parsingErrors;
            }

            if (IsFileWithoutChildren(node))
            {
                parsingErrors.Add(FILE_WITHOUT_CHILDREN);
                return parsingErrors;
            }

            List<Codice.Tree.Error> errors = GetErrors(node);

            // A single file whose declaration has a null Errors list yields null instead of an
            // empty list, and GetErrorsCount treats that as 0.
            if (errors == null)
                return null;

            foreach (var error in errors)
            {
                parsingErrors.Add(error.Message);
            }

            return parsingErrors;
        }

        static List<Codice.Tree.Error> GetErrors(TreeNode node)
        {
            if (node == null)
                return null;

            if (IsMultiFile(node))
                return GetErrorsForMultiFile(node);

            return GetErrorsForFile(node);
        }

        /// <summary>
        /// Concatenates each child file's errors, skipping null children and null lists. It returns
        /// an empty list rather than null when nothing is found.
        /// </summary>
        static List<Codice.Tree.Error> GetErrorsForMultiFile(TreeNode node)
        {
            List<Codice.Tree.Error> errors = new List<Codice.Tree.Error>();

            foreach (TreeNode currentNode in node.Children)
            {
                if (currentNode == null)
                    continue;

                List<Codice.Tree.Error> currentNodeErrors =
                    GetErrorsForFile(currentNode);

                if (currentNodeErrors == null)
                    continue;

                errors.AddRange(currentNodeErrors);
            }

            return errors;
        }

        /// <summary>
        /// Expects the node's declaration to be a FileDeclaration; the cast throws otherwise.
        /// </summary>
        static List<Codice.Tree.Error> GetErrorsForFile(TreeNode node)
        {
            FileDeclaration fileDeclaration = (FileDeclaration)node.Declaration;

            return fileDeclaration.Errors;
        }

        static int GetErrorsCount(ContributorParsingErrors contributorErrors)
        {
            if (contributorErrors == null)
                return 0;

            if (contributorErrors.Errors == null)
                return 0;

            return contributorErrors.Errors.Count;
        }

        /// <summary>
        /// A null tree is unparsed, and a multi-file tree is unparsed when any child is null. A
        /// non-null single-file tree is never unparsed, because IsUnparsedForFile only tests for
        /// null.
        /// </summary>
        static bool IsUnparsed(TreeNode node)
        {
            if (node == null)
                return true;

            if (IsMultiFile(node))
                return IsUnparsedForMultiFile(node);

            return IsUnparsedForFile(node);
        }

        static bool IsUnparsedForFile(TreeNode node)
        {
            return node == null;
        }

        static bool IsUnparsedForMultiFile(TreeNode node)
        {
            foreach (TreeNode currentNode in node.Children)
            {
                if (IsUnparsedForFile(currentNode))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A null tree is not unrebuilt. A multi-file tree is unrebuilt when any non-null child
        /// file reports IsUnrebuiltFile.
        /// </summary>
        static bool IsUnrebuilt(TreeNode node)
        {
            if (node == null)
                return false;

            if (IsMultiFile(node))
                return IsUnrebuiltForMultiFile(node);

            return IsUnrebuiltForFile(node);
        }

        static bool IsUnrebuiltForMultiFile(TreeNode node)
        {
            foreach (TreeNode currentNode in node.Children)
            {
                if (currentNode == null)
                    continue;

                if (IsUnrebuiltForFile(currentNode))
                    return true;
            }

            return false;
        }

        static bool IsUnrebuiltForFile(TreeNode node)
        {
            FileDeclaration fileDeclaration = (FileDeclaration)node.Declaration;

            return fileDeclaration.IsUnrebuiltFile;
        }

        static bool IsFileWithoutChildren(TreeNode node)
        {
            if (node == null)
                return false;

            if (IsMultiFile(node))
                return IsFileWithoutChildrenForMultiFile(node);

            return IsFileWithoutChildrenForFile(node);
        }

        /// <summary>
        /// Null children are skipped, and a single childless file makes the whole multi-file tree
        /// count as childless.
        /// </summary>
        static bool IsFileWithoutChildrenForMultiFile(TreeNode node)
        {
            foreach (TreeNode currentNode in node.Children)
            {
                if (currentNode == null)
                    continue;

                if (IsFileWithoutChildrenForFile(currentNode))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A file counts as childless when its declaration has non-empty text but its node's
        /// Children is null.
        /// </summary>
        static bool IsFileWithoutChildrenForFile(TreeNode node)
        {
            return !string.IsNullOrEmpty(node.Declaration.GetText()) && node.Children == null;
        }

        /// <summary>
        /// Every caller checks the node for null before reaching here.
        /// </summary>
        static bool IsMultiFile(TreeNode node)
        {
            return node.Declaration is MultiFileDeclaration;
        }
    }
}
