/*
 * Parses Visual Basic source with Roslyn and converts the syntax tree into the TreeNode hierarchy
 * returned through IParser. Parse sets shared static Declaration settings, picks a language
 * version by platform, parses the text and hands the root to GetProcessFile. GetProcessFile
 * creates the file node and adds options, imports and assembly attributes before walking the
 * members. WalkTree sends each member statement to a builder chosen by its syntax type, and
 * namespaces and types recurse back into WalkTree so that their members become child nodes. Any
 * exception is logged and turned into a null result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using Codice.LogWrapper;
using Codice.Tree;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public class RoslynSyntaxTreeBuilderVB : IParser
    {
        /// <summary>
        /// The static constructor runs before the first Parse call, so the Roslyn assembly resolver
        /// is installed before parsing uses Roslyn.
        /// </summary>
        static RoslynSyntaxTreeBuilderVB()
        {
            RoslynAssemblyResolver.InstallAssemblyResolver();
        }

        public TreeNode Parse(string code)
        {
            return RoslynSyntaxTreeParserVB.Parse(code);
        }

        static class RoslynSyntaxTreeParserVB
        {
            internal static TreeNode Parse(string code)
            {
                SemanticTimer.Get().StartTimer(SemanticTimer.Type.RoslynVB_BuildSyntaxTrees);

                try
                {
                    // These Declaration settings are static and shared, so they are set on every
                    // call rather than once, and values left by earlier use do not carry into this
                    // parse.
                    Declaration.BEGIN_SEPARATOR = null;
                    Declaration.NOT_ALLOWED_MOVE_ALIASES = null;
                    Declaration.NOT_ALLOWED_RENAME_ALIASES = null;
                    PropertyDeclaration.BODY_KEYWORDS = new string[] { "=", "Get", "End", "Friend", "Private", "Protected", "Return", "Set", "value" };

                    int version = GetLanguageVersion();

                    mLog.DebugFormat("LanguageVersion: {0}", version);

                    // The int from GetLanguageVersion is cast back to the enum; Roslyn reports
                    // syntax errors as diagnostics in the tree rather than throwing.
                    var options = VisualBasicParseOptions.Default.WithLanguageVersion((LanguageVersion)version);
                    SyntaxTree tree = VisualBasicSyntaxTree.ParseText(code, options);
                    CompilationUnitSyntax root = tree.GetRoot() as CompilationUnitSyntax;

                    return GetProcessFile(tree, root);
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Error parsing the code: {0}", e.Message);
                    mLog.DebugFormat("Stack trace: {0}", e.StackTrace);
                    return null;
                }
                finally
                {
                    // Runs on success and on failure, so the started timer is always stopped.
                    SemanticTimer.Get().StopTimer(SemanticTimer.Type.RoslynVB_BuildSyntaxTrees);
                }
            }

            static TreeNode GetProcessFile(SyntaxTree syntaxTree, CompilationUnitSyntax root)
            {
                SemanticTimer.Get().StartTimer(SemanticTimer.Type.RoslynVB_BuildPlasticTrees);

                // The file node is the root; children are added in the order Visual Basic requires
                // within a file: Option statements, Imports, assembly attributes, then
                // declarations.
                TreeNode result = new TreeNode(FileDeclarationRoslynVB.Build(syntaxTree, root));

                ProcessOptions(result, syntaxTree, root.Options);
                ProcessUsings(result, syntaxTree, root.Imports);
                ProcessGlobalAttributes(result, syntaxTree, root.Attributes);

                WalkTree(result, syntaxTree, root.Members);

                SemanticTimer.Get().StopTimer(SemanticTimer.Type.RoslynVB_BuildPlasticTrees);

                return result;
            }

            static void ProcessUsings(
                TreeNode tree, SyntaxTree syntaxTree, SyntaxList<ImportsStatementSyntax> syntaxList)
            {
                for (int i = 0; i < syntaxList.Count; i++)
                    tree.AddChild(ImportDeclarationRoslynVB.Build(syntaxTree, syntaxList[i]));
            }

            static void ProcessOptions(
                TreeNode tree, SyntaxTree syntaxTree, SyntaxList<OptionStatementSyntax> syntaxList)
            {
                for (int i = 0; i < syntaxList.Count; i++)
                    tree.AddChild(OptionDeclarationRoslynVB.Build(syntaxTree, syntaxList[i]));
            }

            static void ProcessGlobalAttributes(
                TreeNode tree, SyntaxTree syntaxTree, SyntaxList<AttributesStatementSyntax> syntaxList)
            {
                for (int i = 0; i < syntaxList.Count; i++)
                {
                    // One attributes statement can hold several bracketed lists; each list, not
                    // each statement, becomes its own child node.
                    foreach (AttributeListSyntax attribute in syntaxList[i].AttributeLists)
                        tree.AddChild(AttributeDeclarationRoslynVB.Build(
                            syntaxTree, attribute));
                }
            }

            /// <summary>
            /// Maps each member statement to a node by the first matching check, so the order
            /// matters: Property, Event and Delegate statements derive from MethodBaseSyntax and
            /// must be caught before the generic method check, whose builder throws
            /// NotSupportedException for kinds it does not know.
            /// </summary>
            static void WalkTree(
                TreeNode parent, SyntaxTree tree, SyntaxList<StatementSyntax> list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    StatementSyntax child = list[i];

                    if (child is NamespaceBlockSyntax)
                    {
                        parent.AddChild(ProcessNamespace(
                            tree, child as NamespaceBlockSyntax));
                        continue;
                    }

                    if (child is TypeBlockSyntax)
                    {
                        parent.AddChild(ProcessType(
                            tree, child as TypeBlockSyntax));
                        continue;
                    }

                    if (child is EnumBlockSyntax)
                    {
                        parent.AddChild(EnumDeclarationRoslynVB.Build(
                            tree, child as EnumBlockSyntax));
                        continue;
                    }

                    if (child is FieldDeclarationSyntax)
                    {
                        parent.AddChild(FieldDeclarationRoslynVB.Build(
                            tree, child as FieldDeclarationSyntax));
                        continue;
                    }

                    // A bare Event statement, with no Custom body, is built like a field; a Custom
                    // Event block is handled further down as a property.
                    if (child is EventStatementSyntax)
                    {
                        parent.AddChild(FieldDeclarationRoslynVB.Build(
                            tree, child as EventStatementSyntax));
                        continue;
                    }

                    if (child is DelegateStatementSyntax)
                    {
                        parent.AddChild(DelegateDeclarationRoslynVB.Build(
                            tree, child as DelegateStatementSyntax));
                        continue;
                    }

                    if (child is PropertyStatementSyntax)
                    {
                        parent.AddChild(PropertyDeclarationRoslynVB.Build(
                            tree, child as PropertyStatementSyntax));
                        continue;
                    }

                    if (child is PropertyBlockSyntax)
                    {
                        parent.AddChild(PropertyDeclarationRoslynVB.Build(
                            tree, child as PropertyBlockSyntax));
                        continue;
                    }

                    if (child is EventBlockSyntax)
                    {
                        parent.AddChild(PropertyDeclarationRoslynVB.Build(
                            tree, child as EventBlockSyntax));
                        continue;
                    }

                    // Lambda headers and accessor statements are also MethodBaseSyntax but are
                    // excluded; with the earlier checks this leaves Sub or Function, Sub New,
                    // Declare and Operator statements, the kinds the method builder accepts.
                    if (child is MethodBaseSyntax && 
                        !(child is LambdaHeaderSyntax) && 
                        !(child is AccessorStatementSyntax))
                    {
                        parent.AddChild(MethodDeclarationRoslynVB.Build(
                            tree, child as MethodBaseSyntax));
                        continue;
                    }

                    // Blocks with a body, such as Sub ... End Sub, are built from their header
                    // statement plus the body text.
                    if (child is MethodBlockBaseSyntax)
                    {
                        parent.AddChild(MethodDeclarationRoslynVB.Build(
                            tree, child as MethodBlockBaseSyntax));
                        continue;
                    }

                    if (child is IncompleteMemberSyntax)
                    {
                        parent.AddChild(IncompleteDeclarationRoslynVB.Build(
                            tree, child as IncompleteMemberSyntax));
                        continue;
                    }

                    // Any other statement that is not null is kept as an incomplete declaration,
                    // so it still appears in the tree.
                    if (child != null)
                    {
                        parent.AddChild(IncompleteDeclarationRoslynVB.Build(
                            tree, child));
                        continue;
                    }

                    throw new NotSupportedException();
                }
            }

            static TreeNode ProcessNamespace(
                SyntaxTree syntaxTree, NamespaceBlockSyntax namespaceBlockSyntax)
            {
                NamespaceDeclaration nameSpaceDeclaration =
                    NamespaceDeclarationRoslynVB.Build(syntaxTree, namespaceBlockSyntax);

                TreeNode result = new TreeNode(nameSpaceDeclaration);

                // The namespace node is created first and its members are then walked into it, so
                // nested namespaces and types nest the same way in the tree.
                WalkTree(result, syntaxTree, namespaceBlockSyntax.Members);

                return result;
            }

            static TreeNode ProcessType(
                SyntaxTree syntaxTree, TypeBlockSyntax typeBlockSyntax)
            {
                TypeDeclaration typeDeclaration =
                    TypeDeclarationRoslynVB.Build(syntaxTree, typeBlockSyntax);

                TreeNode result = new TreeNode(typeDeclaration);

                // Type members, including nested types, become children of the type node through
                // the same walk.
                WalkTree(result, syntaxTree, typeBlockSyntax.Members);

                return result;
            }

            static int GetLanguageVersion()
            {
                // Windows and macOS parse with Visual Basic 16; any other platform uses 15.3.
                if (PlatformIdentifier.IsWindows() ||
                    PlatformIdentifier.IsMac())
                    return (int)LanguageVersion.VisualBasic16;

                return (int)LanguageVersion.VisualBasic15_3;
            }

            /// <summary>
            /// One shared logger for this parser, used for the language version and for parse
            /// failures.
            /// </summary>
            static ILog mLog = LogManager.GetLogger("RoslynSyntaxTreeBuilderVB");
        }
    }
}
