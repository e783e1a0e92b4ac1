/*
 * Parses C# source with Roslyn and converts the syntax tree into a TreeNode hierarchy of
 * declarations. Parse sets shared static Declaration settings and picks a language version by
 * platform. It then parses the text and hands the compilation unit to GetProcessFile, which adds
 * externs, usings and global attributes before WalkTree maps each member. Namespaces and types
 * recurse through WalkTree; every other handled member kind becomes a leaf built by its own
 * builder. Any exception during parsing or conversion is logged and yields a null tree.
 */
using System;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Codice.Tree;
using Codice.CM.SemanticMerge.Parse.CS.Roslyn;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public class RoslynSyntaxTreeBuilderCS : IParser
    {
        /// <summary>
        /// Runs before the first instance is created, and Parse is only reachable through an
        /// instance, so the resolver is installed before any parse.
        /// </summary>
        static RoslynSyntaxTreeBuilderCS()
        {
            // It will install the assembly resolver, because it will set up
            // the CS module assembly resolver.
            RoslynAssemblyResolver.InstallAssemblyResolver();
        }

        public TreeNode Parse(string code)
        {
            return RoslynSyntaxTreeParserCS.Parse(code);
        }

        static class RoslynSyntaxTreeParserCS
        {
            /// <summary>
            /// Each call resets the Declaration and PropertyDeclaration static fields to their C#
            /// values, since those fields keep whatever was last assigned. Failures are logged and
            /// returned as null rather than thrown, and the finally block stops the timer on both
            /// paths.
            /// </summary>
            internal static TreeNode Parse(string code)
            {
                SemanticTimer.Get().StartTimer(
                    SemanticTimer.Type.RoslynCS_BuildSyntaxTrees);

                try
                {
                    Declaration.BEGIN_SEPARATOR = "{";
                    Declaration.NOT_ALLOWED_MOVE_ALIASES = null;
                    Declaration.NOT_ALLOWED_RENAME_ALIASES = null;
                    PropertyDeclaration.BODY_KEYWORDS = new string[] { "=", "get", "internal",
                        "private", "protected", "return", "set", "value" };

                    int language_version = GetLanguageVersion();
                    mLog.DebugFormat("LanguageVersion: {0}", language_version);

                    // The int from GetLanguageVersion is cast back to LanguageVersion. Roslyn
                    // reports syntax errors as diagnostics on the tree rather than as exceptions,
                    // and they are not inspected here.
                    SyntaxTree syntax_tree = CSharpSyntaxTree.ParseText(
                        code,
                        CSharpParseOptions.Default.WithLanguageVersion(
                            (LanguageVersion)language_version));

                    CompilationUnitSyntax root = (CompilationUnitSyntax)syntax_tree.GetRoot();

                    return GetProcessFile(syntax_tree, root);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error parsing the code: {0}", ex.Message);
                    mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                    return null;
                }
                finally
                {
                    SemanticTimer.Get().StopTimer(
                        SemanticTimer.Type.RoslynCS_BuildSyntaxTrees);
                }
            }

            /// <summary>
            /// Children are added in the order C# requires within a compilation unit (extern
            /// aliases, usings, assembly attributes, then members), so node order follows the
            /// source.
            /// </summary>
            static TreeNode GetProcessFile(
                SyntaxTree syntaxTree,
                CompilationUnitSyntax root)
            {
                SemanticTimer.Get().StartTimer(
                    SemanticTimer.Type.RoslynCS_BuildPlasticTrees);

                TreeNode fileDeclaration = new TreeNode(
                    FileDeclarationRoslynCS.Build(syntaxTree, root));

                ProcessExterns(fileDeclaration, syntaxTree, root.Externs);
                ProcessUsings(fileDeclaration, syntaxTree, root.Usings);
                ProcessGlobalAttributes(fileDeclaration, syntaxTree, root.AttributeLists);

                WalkTree(fileDeclaration, syntaxTree, root.Members);

                SemanticTimer.Get().StopTimer(
                    SemanticTimer.Type.RoslynCS_BuildPlasticTrees);
                return fileDeclaration;
            }

            static void ProcessExterns(TreeNode plasticTree,
                SyntaxTree syntaxTree,
                SyntaxList<ExternAliasDirectiveSyntax> externSyntaxList)
            {
                foreach (ExternAliasDirectiveSyntax externSyntax in externSyntaxList)
                {
                    Declaration plasticExternDeclaration =
                        ExternDeclarationRoslynCS.Build(syntaxTree, externSyntax);

                    plasticTree.AddChild(plasticExternDeclaration);
                }
            }

            static void ProcessUsings(TreeNode plasticTree,
                SyntaxTree syntaxTree,
                SyntaxList<UsingDirectiveSyntax> usingSyntaxList)
            {
                foreach (UsingDirectiveSyntax usingSyntax in usingSyntaxList)
                {
                    Declaration plasticUsingDeclaration =
                        UsingDeclarationRoslynCS.Build(syntaxTree, usingSyntax);

                    plasticTree.AddChild(plasticUsingDeclaration);
                }
            }

            static void ProcessGlobalAttributes(TreeNode tree,
                SyntaxTree syntaxTree,
                SyntaxList<AttributeListSyntax> globalAttributeSyntaxList)
            {
                foreach (AttributeListSyntax globalAttributeSyntax in globalAttributeSyntaxList)
                {
                    Declaration plasticUsingDeclaration =
                        AttributeDeclarationRoslynCS.Build(syntaxTree, globalAttributeSyntax);

                    tree.AddChild(plasticUsingDeclaration);
                }
            }

            /// <summary>
            /// Dispatches on Roslyn base types, so one branch covers several kinds.
            /// BaseNamespaceDeclarationSyntax takes block and file-scoped namespaces, and
            /// BaseMethodDeclarationSyntax takes methods, constructors, destructors and operators.
            /// BasePropertyDeclarationSyntax takes properties, indexers and events.
            /// </summary>
            static void WalkTree(
                TreeNode parent,
                SyntaxTree tree,
                SyntaxList<MemberDeclarationSyntax> list)
            {
                foreach (MemberDeclarationSyntax memberNode in list)
                {
                    if (memberNode is BaseNamespaceDeclarationSyntax)
                    {
                        parent.AddChild(ProcessNamespace(tree, memberNode as BaseNamespaceDeclarationSyntax));
                        continue;
                    }

                    if (memberNode is TypeDeclarationSyntax)
                    {
                        parent.AddChild(ProcessClass(tree, memberNode as TypeDeclarationSyntax));
                        continue;
                    }

                    if (memberNode is EnumDeclarationSyntax)
                    {
                        parent.AddChild(
                            EnumDeclarationRoslynCS.Build(tree, memberNode as EnumDeclarationSyntax));
                        continue;
                    }

                    if (memberNode is BaseMethodDeclarationSyntax)
                    {
                        parent.AddChild(
                            MethodDeclarationRoslynCS.Build(tree, memberNode as BaseMethodDeclarationSyntax));
                        continue;
                    }

                    if (memberNode is BaseFieldDeclarationSyntax)
                    {
                        parent.AddChild(
                            FieldDeclarationRoslynCS.Build(tree, memberNode as BaseFieldDeclarationSyntax));
                        continue;
                    }

                    if (memberNode is BasePropertyDeclarationSyntax)
                    {
                        parent.AddChild(
                            PropertyDeclarationRoslynCS.Build(tree, memberNode as BasePropertyDeclarationSyntax));
                        continue;
                    }

                    if (memberNode is DelegateDeclarationSyntax)
                    {
                        parent.AddChild(
                            DelegateDeclarationRoslynCS.Build(tree, memberNode as DelegateDeclarationSyntax));
                        continue;
                    }

                    // Top-level statements have no name either, so they are kept as incomplete
                    // members too.
                    if (memberNode is IncompleteMemberSyntax || memberNode is GlobalStatementSyntax)
                    {
                        parent.AddChild(
                            IncompleteDeclarationRoslynCS.Build(tree, memberNode));
                        continue;
                    }

                    // Any other member kind ends the walk here; Parse catches the exception, so
                    // the whole file yields null.
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// A namespace's own extern aliases and usings are added before its nested members,
            /// mirroring the compilation-unit order.
            /// </summary>
            static TreeNode ProcessNamespace(
                SyntaxTree tree,
                BaseNamespaceDeclarationSyntax namespaceDeclarationSyntax)
            {
                NamespaceDeclaration namespaceDeclaration = NamespaceDeclarationRoslynCS.
                    Build(tree, namespaceDeclarationSyntax);

                TreeNode plasticNamespaceNode = new TreeNode(namespaceDeclaration);

                ProcessExterns(plasticNamespaceNode, tree, namespaceDeclarationSyntax.Externs);
                ProcessUsings(plasticNamespaceNode, tree, namespaceDeclarationSyntax.Usings);

                WalkTree(plasticNamespaceNode, tree, namespaceDeclarationSyntax.Members);

                return plasticNamespaceNode;
            }

            /// <summary>
            /// Only the member list is walked here; name, modifiers, base list and braces are
            /// captured by TypeDeclarationRoslynCS.Build.
            /// </summary>
            static TreeNode ProcessClass(
                SyntaxTree tree,
                TypeDeclarationSyntax typeDeclarationSyntax)
            {
                TypeDeclaration typeDeclaration = TypeDeclarationRoslynCS.Build(
                    tree, typeDeclarationSyntax);

                TreeNode typeRootNode = new TreeNode(typeDeclaration);

                WalkTree(typeRootNode, tree, typeDeclarationSyntax.Members);
                return typeRootNode;
            }

            /// <summary>
            /// Windows and macOS parse with Preview and accept the newest syntax; every other
            /// platform parses under C# 7.1 rules.
            /// </summary>
            static int GetLanguageVersion()
            {
                if (PlatformIdentifier.IsWindows() ||
                    PlatformIdentifier.IsMac())
                    return (int)LanguageVersion.Preview;

                // ARGUMENT_OUT_OF_RANGE when using the latest version in Unity
                // https://issuetracker.unity3d.com/issues/the-beta-version-of-the-roslyn-library-throws-argument-out-of-range-exception-when-including-the-biggest-numeric-value-for-the-languageversion-enum

                return (int)LanguageVersion.CSharp7_1;
            }

            static ILog mLog = LogManager.GetLogger("RoslynSyntaxTreeBuilderCS");
        }
    }
}
