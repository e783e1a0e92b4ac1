/*
 * Builds the base, source and destination syntax trees for a merge by reading each contributor
 * file and parsing it with the given parser, and holds them with the result tree and per-merge
 * state. With one item the three files are parsed directly. With several, each side gets a root
 * holding one child tree per file, tagged so the same file lines up across sides. Initialize must
 * run, directly or through the list constructor, before manual changes, matches and the error
 * container exist. Parse failures are logged and yield null trees instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Codice.Client.Common;
using Codice.Utils;
using Codice.Tree;
using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    public class SemanticMergeSource
    {
        public class ItemContributors
        {
            public SemanticMergeFileInfo Base;
            public SemanticMergeFileInfo Src;
            public SemanticMergeFileInfo Dst;
        }

        public class FileTrees
        {
            public TreeNode Base;
            public TreeNode Src;
            public TreeNode Dst;
            public TreeNode Result;
        }

        /// <summary>
        /// mTrees is created with the object, so these accessors always have a container, though
        /// the trees inside start null.
        /// </summary>
        public FileTrees Trees
        {
            get { return mTrees; }
        }

        public TreeNode BaseTree
        {
            get { return Trees.Base; }
            set { Trees.Base = value; }
        }

        public TreeNode SrcTree
        {
            get { return Trees.Src; }
            set { Trees.Src = value; }
        }

        public TreeNode DstTree
        {
            get { return Trees.Dst; }
            set { Trees.Dst = value; }
        }

        public TreeNode ResultTree
        {
            get { return Trees.Result; }
            set { Trees.Result = value; }
        }

        public List<Conflict> PreviousSolvedConflicts { get; protected set; }
        public List<Difference> ManualChanges { get; protected set; }
        public ManualMatches SrcManualMatches { get; protected set; }
        public ManualMatches DstManualMatches { get; protected set; }
        /// <summary>
        /// Needs ErrorContainer to be set, which Initialize does.
        /// </summary>
        public bool HasErrors { get { return ErrorContainer.GetTotalItems() != 0; } }
        public ParsingErrorsContainer ErrorContainer { get; set; }

        protected IParser mParser = null;

        protected SemanticMergeSource()
        {
        }

        public SemanticMergeSource(IParser parser)
        {
            mParser = parser;
        }

        public SemanticMergeSource(List<ItemContributors> items, IParser parser)
        {
            mParser = parser;
            InitializeTrees(items);
        }

        /// <summary>
        /// External parsers also receive the encoding; built-in parsers get only the text.
        /// </summary>
        public TreeNode GetResultTree(string resultCode, Encoding resultEncoding)
        {
            if (!BaseExternalParser.IsExternalParser(mParser))
                return mParser.Parse(resultCode);

            return ((IExternalParser)mParser).Parse(resultCode, resultEncoding);
        }

        /// <summary>
        /// Stamps the file name and identifier on this node and, recursively, on every descendant.
        /// </summary>
        void SetFile(TreeNode tree, string fileName, string fileIdentifier)
        {
            tree.Declaration.FileName = fileName;
            tree.Declaration.FileIdentifier = fileIdentifier;

            if (!tree.HasChildren)
                return;

            foreach (var child in tree.Children)
                SetFile(child, fileName, fileIdentifier);
        }

        /// <summary>
        /// Returns null instead of throwing when reading or parsing fails; the error is logged.
        /// </summary>
        public TreeNode GetTree(SemanticMergeFileInfo contributor)
        {
            try
            {
                string source = ReadFile(contributor.FileName, contributor.Encoding);

                if (!BaseExternalParser.IsExternalParser(mParser))
                    return mParser.Parse(source);

                bool bIsDescriptorAvailable = !string.IsNullOrEmpty(contributor.DescriptorFile);

                IExternalParser parser = (IExternalParser)mParser;

                // Uses the contributor's descriptor file when one is named, otherwise has the
                // parser derive a descriptor from the source file.
                FileDescriptor fileDescriptor = bIsDescriptorAvailable ?
                    parser.ReadDescriptorFromFile(contributor.DescriptorFile) :
                    parser.ObtainDescriptorFromFile(contributor.FileName, contributor.Encoding);

                return parser.Parse(source, fileDescriptor);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error getting the tree for file '{0}': {1}", contributor.FileName, ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                return null;
            }
        }

        void InitializeTrees(List<ItemContributors> itemsContributors)
        {
            // A single item is parsed without a multi-file root, so its trees are the file trees
            // themselves.
            if (itemsContributors.Count == 1)
            {
                Initialize(GetTree(itemsContributors[0].Base),
                           GetTree(itemsContributors[0].Src),
                           GetTree(itemsContributors[0].Dst));
                return;
            }

            TreeNode baseMultiFileTree = new TreeNode(new MultiFileDeclaration());

            TreeNode srcMultiFileTree = new TreeNode(new MultiFileDeclaration());

            TreeNode dstMultiFileTree = new TreeNode(new MultiFileDeclaration());

            // The id is the item's index in the list and advances even when a side is missing or
            // fails, so "file2" names the same item in base, source and destination.
            int id = 0;

            foreach (ItemContributors itemContributors in itemsContributors)
            {
                AddContributorFileTree(baseMultiFileTree, itemContributors.Base, id);

                AddContributorFileTree(srcMultiFileTree, itemContributors.Src, id);

                AddContributorFileTree(dstMultiFileTree, itemContributors.Dst, id);

                id++;
            }

            Initialize(baseMultiFileTree, srcMultiFileTree, dstMultiFileTree);
        }

        /// <summary>
        /// Skips a side that has no contributor or whose tree could not be built, leaving that file
        /// absent from that side's root.
        /// </summary>
        void AddContributorFileTree(
            TreeNode multiFileTree, SemanticMergeFileInfo contributor, int id)
        {
            if (contributor == null)
                return;

            TreeNode tree = GetTree(contributor);

            if (tree == null)
                return;

            // The parser's root declaration must be a FileDeclaration, since it is cast below to
            // attach the contributor info.
            tree.Declaration.Identifier = "file" + id;

            // Nodes get the contributor's symbolic name rather than the path that was read.
            SetFile(tree, contributor.SymbolicName, tree.Declaration.Identifier);

            ((FileDeclaration)tree.Declaration).FileInfo = contributor;

            multiFileTree.AddChild(tree);
        }

        /// <summary>
        /// Replaces all three trees and resets conflicts, manual changes, manual matches and the
        /// error container for them.
        /// </summary>
        public void Initialize(TreeNode baseTree, TreeNode srcTree, TreeNode dstTree)
        {
            BaseTree = baseTree;
            SrcTree = srcTree;
            DstTree = dstTree;

            PreviousSolvedConflicts = new List<Conflict>();
            ManualChanges = new List<Difference>();

            SrcManualMatches = new ManualMatches(SrcTree);
            DstManualMatches = new ManualMatches(DstTree);

            ErrorContainer = new ParsingErrorsContainer(BaseTree, SrcTree, DstTree);
        }

        public static string ReadFile(string filePath, Encoding fileEncoding)
        {
            // A null encoding falls back to the default from EncodingManager.
            if (fileEncoding == null)
                fileEncoding = EncodingManager.DefaultEncoding;

            StreamReader reader = new StreamReader(filePath, fileEncoding);

            string sourceCode = reader.ReadToEnd();

            reader.Close();

            return sourceCode;
        }

        FileTrees mTrees = new FileTrees();


        static readonly ILog mLog = LogManager.GetLogger("SemanticMergeSource");
    }
}
