/*
 * Converts the descriptor tree produced by the external parser into a TreeNode tree of
 * declarations. Parse times the work and delegates to GetProcessFile, returning null on any
 * exception. GetProcessFile builds the file declaration, and WalkTree then recurses through the
 * children in order: it makes ContainerDeclaration nodes for container descriptors and plain
 * Declaration leaves for the others. Each declaration's text is cut from the original code by
 * inclusive character offsets. Finally the file is flagged as unrebuilt when the tree's full text
 * does not reproduce the code. Optional debug logging prints each declaration with newlines and
 * tabs escaped.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    // ReSharper disable once InconsistentNaming
    public class ExternalSyntaxTreeBuilder : BaseExternalParser
    {
        /// <summary>
        /// The flag is passed down to every Process* call so that each declaration can be logged.
        /// </summary>
        public ExternalSyntaxTreeBuilder(bool isParserLogEnabled)
        {
            mIsParserLogEnabled = isParserLogEnabled;
            mParserRunner = new ExternalParserRunner();
        }

        /// <summary>
        /// Uses the BaseExternalParser.GetProcessFile method to parse the code and create the descriptor.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="descriptor"></param>
        /// <returns></returns>
        public override TreeNode Parse(string code, FileDescriptor descriptor)
        {
            // The timer is started outside the try so that the finally block stops it on every
            // path, including the null return.
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.External_BuildPlasticTrees);
            mLog.Debug("Obtaining the syntax tree from the descriptor file");

            try
            {
                // Descriptor offsets index into code, so it must be the same text the parser read.
                return GetProcessFile(Language.External, code, descriptor, mIsParserLogEnabled);
            }
            catch (Exception e)
            {
                mLog.DebugFormat(
                    "Error obtaining the syntax tree from the descriptor file: {0}",
                    e.Message);

                mLog.DebugFormat("Stack trace: {0}", e.StackTrace);

                // MergeProcessor will convert any exception to an incomplete declaration
                return null;
            }
            finally
            {
                SemanticTimer.Get().StopTimer(SemanticTimer.Type.External_BuildPlasticTrees);
            }
        }

        /// <summary>
        /// BaseParser method override to convert all descriptors to plastic tree declarations.
        /// </summary>
        /// <param name="language">Required to set the language of the resulting file declaration.</param>
        /// <param name="code">Required to extract text from code locations.</param>
        /// <param name="rootDescriptor">Can be a FileDescriptor or a ContainerDescriptor.</param>
        /// <param name="isParserLogEnabled">Used to enable and disable the parser log.</param>
        protected static TreeNode GetProcessFile(Language language, string code, FileDescriptor rootDescriptor, bool isParserLogEnabled)
        {
            
            // WalkTree must finish before IsUnrebuiltFile runs, because that check compares the
            // text of the complete tree.
            FileDeclaration fileDeclaration = ProcessFileDeclaration(language, code, rootDescriptor, isParserLogEnabled);
            TreeNode root = new TreeNode(fileDeclaration);
            WalkTree(code, root, rootDescriptor.Children, isParserLogEnabled);
            // True means that joining the tree's text back together gives something other than the
            // original code.
            fileDeclaration.IsUnrebuiltFile = IsUnrebuiltFile(code, root);

            return root;
        }

        static FileDeclaration ProcessFileDeclaration(Language language, string code, FileDescriptor descriptor, bool isParserLogEnabled)
        {
            LocationSpan locationSpan = GetLocationSpan(descriptor.LocationSpan);
            // The file root has no header text (string.Empty is passed below); only the footer
            // span is sliced.
            string footerText = GetText(code, descriptor.FooterSpan);

            if (isParserLogEnabled)
                LogDeclaration.ForFile(descriptor, footerText);

            List<Error> errorList = GetErrorList(descriptor.HasParsingErrorsDetected, descriptor.ParsingError);
            // The footer's raw start and end offsets are passed on unchanged alongside the sliced
            // footer text.
            return new FileDeclaration(
                language, null, locationSpan, string.Empty, footerText, errorList,
                descriptor.FooterSpan.StartOffSet, descriptor.FooterSpan.EndOffSet);
        }

        static void WalkTree(string code, TreeNode parent, List<NodeDescriptor> childrenList, bool isParserLogEnabled)
        {
            // A null children list simply produces no children.
            if (childrenList == null)
                return;

            foreach (NodeDescriptor childDescriptor in childrenList)
            {
                //For now the implementation of the parsers will return a ContainerDescriptor if they can have children or a NodeDescriptor otherwise.
                //Although unlikely, if in the future children are supported in empty nodes, this class would need to be overriden to analyse all descriptors as ContainerDescriptor.
                if (!childDescriptor.IsContainer())
                    parent.AddChild(ProcessDeclaration(code, childDescriptor, isParserLogEnabled));
                else
                    parent.AddChild(ProcessContainerDeclaration(code, childDescriptor as ContainerNodeDescriptor, isParserLogEnabled));
            }
        }

        /// <summary>
        /// Recurses through WalkTree, so the depth of the TreeNode tree matches the nesting of the
        /// descriptors.
        /// </summary>
        static TreeNode ProcessContainerDeclaration(string code, ContainerNodeDescriptor descriptor, bool isParserLogEnabled)
        {
            LocationSpan locationSpan = GetLocationSpan(descriptor.LocationSpan);
            string text = GetText(code, descriptor.HeaderSpan);
            string endText = GetText(code, descriptor.FooterSpan);

            if (isParserLogEnabled)
                LogDeclaration.ForContainer(descriptor, text, endText);

            ContainerDeclaration declaration = new ContainerDeclaration(
                descriptor.Identifier, descriptor.Type, null, null, null, locationSpan, text, endText);

            TreeNode containerNode = new TreeNode(declaration);
            WalkTree(code, containerNode, descriptor.Children, isParserLogEnabled);
            return containerNode;
        }

        static Declaration ProcessDeclaration(string code, NodeDescriptor descriptor, bool isParserLogEnabled)
        {
            LocationSpan locationSpan = GetLocationSpan(descriptor.LocationSpan);
            // Leaves use their single Span; containers instead use HeaderSpan and FooterSpan, and
            // their Span is null.
            string text = GetText(code, descriptor.Span);

            if (isParserLogEnabled)
                LogDeclaration.ForNode(descriptor, text);

            return new Declaration(descriptor.Identifier, descriptor.Type, null, null, null, locationSpan, text);
        }

        static LocationSpan GetLocationSpan(NodeLocationSpan nodeLocationSpan)
        {
            if (nodeLocationSpan == null)
                return LocationSpan.Default;

            int startLine = GetValidPosition(nodeLocationSpan.StartLocation.Line - 1);
            int startColumn = GetValidPosition(nodeLocationSpan.StartLocation.Column);
            int endLine = GetValidPosition(nodeLocationSpan.EndLocation.Line - 1);
            int endColumn = GetValidPosition(nodeLocationSpan.EndLocation.Column + 1);

            return new LocationSpan(startLine, startColumn, endLine, endColumn);
        }

        static int GetValidPosition(int position)
        {
            return Math.Max(0, position);
        }

        /// <summary>
        /// Offsets are inclusive: StartOffSet 4 and EndOffSet 9 give the 6 characters at indexes 4
        /// to 9. An end past the code is clipped to its last character, and a span with length zero
        /// or less yields null, not an empty string.
        /// </summary>
        static string GetText(string code, NodeSpan location)
        {
            int endOffset = location.EndOffSet;

            if (endOffset >= code.Length)
                endOffset = code.Length - 1;

            int length = endOffset - location.StartOffSet + 1;

            if (length <= 0)
                return null;

            return code.Substring(location.StartOffSet, length);
        }

        /// <summary>
        /// No errors flagged gives a null list; errors flagged without details gives a single
        /// Error.Default.
        /// </summary>
        static List<Error> GetErrorList(bool hasParsingErrorsDectected, List<ParsingError> parsingErrorList)
        {
            if (!hasParsingErrorsDectected)
                return null;

            List<Error> errorList = new List<Error>();
            if (parsingErrorList == null)
            {
                errorList.Add(Error.Default);
                return errorList;
            }

            foreach (ParsingError error in parsingErrorList)
            {
                errorList.Add(GetError(error));
            }

            return errorList;
        }

        static Error GetError(ParsingError error)
        {
            string plasticError = string.Format(
                "({0},{1}): {2}",
                error.Location.Line, error.Location.Column,
                error.Message);

            return new Error(plasticError);
        }

        static bool IsUnrebuiltFile(string originalCode, TreeNode treeNode)
        {
            // Compared with Equals, so any difference, even in whitespace or line endings, marks
            // the file as unrebuilt.
            mLog.Debug("Checking the rebuilt of the file from the descriptor tree");
            return !originalCode.Equals(treeNode.GetFullText());
        }

        static class LogDeclaration
        {
            internal static void ForFile(FileDescriptor descriptor, string endText)
            {
                mLog.DebugFormat("Processing the file node \"{0}\"", descriptor.Identifier);
                LogDeclarationText("FooterText", endText);
            }

            internal static void ForContainer(ContainerNodeDescriptor descriptor, string text, string endText)
            {
                mLog.DebugFormat("Processing the container node \"{0}\" (\"{1}\" type)",
                    descriptor.Identifier,
                    descriptor.Type);

                LogDeclarationText("HeaderText", text);
                LogDeclarationText("FooterText", endText);
            }

            internal static void ForNode(NodeDescriptor descriptor, string text)
            {
                mLog.DebugFormat("Processing the terminal node \"{0}\" (\"{1}\" type)", 
                    descriptor.Identifier,
                    descriptor.Type);

                LogDeclarationText("Text", text);
            }

            static void LogDeclarationText(string header, string text)
            {
                if (text != null)
                    text = GetEscapedDeclarationText(text);

                mLog.DebugFormat(DECLARATION_TEXT_LOG, header, text);
            }

            /// <summary>
            /// Example: "a\r\n\tb" is logged as a\r\n\tb with literal backslashes, so each
            /// declaration stays on one log line.
            /// </summary>
            static string GetEscapedDeclarationText(string text)
            {
                text = text.Replace(EOL_N, ESCAPED_EOL_N);
                text = text.Replace(EOL_R, ESCAPED_EOL_R);
                text = text.Replace(TAB, ESCAPED_TAB);
                return text;
            }

            const string ESCAPED_EOL_N = "\\n";
            const string ESCAPED_EOL_R = "\\r";
            const string ESCAPED_TAB = "\\t";

            const string EOL_N = "\n";
            const string EOL_R = "\r";
            const string TAB = "\t";
        }

        const string DECLARATION_TEXT_LOG = "{0} of the declaration: \"{1}\"";
        /// <summary>
        /// Static, because all the tree-building helpers and LogDeclaration are static.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("ExternalParser");
    }
}
