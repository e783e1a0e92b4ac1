/*
 * Builds a semantic tree for C++ source by handing the code to an external parser packaged as a
 * jar, run through a JParserRunner created for each builder instance. Parse first sets static
 * settings on Tree.Declaration and Tree.PropertyDeclaration from two alias lists built once in the
 * static constructor. It then calls the inherited GetProcessFile for the C++ language. The whole
 * Parse call is timed with SemanticTimer, and an exception is logged at debug level and turned
 * into a null result instead of propagating.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class CDTSyntaxTreeBuilder : ExternalSyntaxTreeBuilder
    {
        public CDTSyntaxTreeBuilder(bool isParserLogEnabled)
            : base(isParserLogEnabled)
        {
            // Each builder gets its own runner, bound to the C++ parser jar named by
            // CPP_PARSER_JAR.
            mParserRunner = new JParserRunner(CPP_PARSER_JAR);
        }

        public override TreeNode Parse(
            string code, FileDescriptor descriptor)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.CDT_BuildPlasticTrees);

            mLog.DebugFormat(
                "Obtaining the syntax tree from the descriptor file");

            try
            {
                // These are static members of other types, so they are reassigned on every call;
                // whatever was left there before is overwritten ahead of this parse.
                Tree.Declaration.BEGIN_SEPARATOR = "{";
                Tree.Declaration.NOT_ALLOWED_MOVE_ALIASES = mNotAllowedMoveAliases;
                Tree.Declaration.NOT_ALLOWED_RENAME_ALIASES = mNotAllowedRenameAliases;
                Tree.PropertyDeclaration.BODY_KEYWORDS = null;

                return GetProcessFile(
                    Language.CPlusPlus,
                    code,
                    descriptor,
                    mIsParserLogEnabled);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Error obtaining the syntax tree from the descriptor file: {0}",
                    ex.Message);

                mLog.DebugFormat(
                    "Stack trace: {0}",
                    ex.StackTrace);

                // Callers must be ready for null, because a failed parse yields no tree rather
                // than an exception.
                return null;
            }
            finally
            {
                // Placed in finally so the timer is stopped on both the success and the error
                // path.
                SemanticTimer.Get().StopTimer(SemanticTimer.Type.CDT_BuildPlasticTrees);
            }
        }

        static CDTSyntaxTreeBuilder()
        {
            mLog = LogManager.GetLogger("CDTSyntaxTreeBuilder");

            // The move-restricted aliases are include, the two using forms, namespace, the two
            // field forms and the 13 macro and directive aliases, 19 entries in all.
            mNotAllowedMoveAliases = new List<string>();
            mNotAllowedMoveAliases.Add(CPlusPlusDeclarationAlias.IncludeDirective);
            mNotAllowedMoveAliases.AddRange(CPlusPlusDeclarationAlias.UsingAliases);
            mNotAllowedMoveAliases.Add(CPlusPlusDeclarationAlias.Namespace);
            mNotAllowedMoveAliases.AddRange(CPlusPlusDeclarationAlias.FieldAliases);
            mNotAllowedMoveAliases.AddRange(CPlusPlusDeclarationAlias.MacroAliases);

            // The rename-restricted aliases are the move list without namespace and the field
            // aliases, 16 entries, so namespaces and fields appear only in the move list.
            mNotAllowedRenameAliases = new List<string>();
            mNotAllowedRenameAliases.Add(CPlusPlusDeclarationAlias.IncludeDirective);
            mNotAllowedRenameAliases.AddRange(CPlusPlusDeclarationAlias.UsingAliases);
            mNotAllowedRenameAliases.AddRange(CPlusPlusDeclarationAlias.MacroAliases);
        }

        static readonly List<string> mNotAllowedMoveAliases;
        static readonly List<string> mNotAllowedRenameAliases;
        const string CPP_PARSER_JAR = "cplusplusparser.jar";
        static ILog mLog;
    }
}
