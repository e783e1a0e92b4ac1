/*
 * Builds a PHP syntax tree by running phpparser.exe through the ExternalSyntaxTreeBuilder base and
 * reading the tree it describes. Before each parse it sets the shared static Declaration settings
 * to PHP values. These include alias lists that the static constructor computes once from
 * PHPDeclarationAlias. Errors are logged and turned into a null result.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
     /// <summary>
    /// PHPSyntaxTreeBuilder
    /// </summary>
    public class PHPSyntaxTreeBuilder : ExternalSyntaxTreeBuilder
    {
        const string PHP_PARSER = "phpparser.exe";

        static readonly List<string> mNotAllowedMoveAliases;
        static readonly List<string> mNotAllowedRenameAliases;

        static ILog mLog = LogManager.GetLogger("PHPSyntaxTreeBuilder");

        public PHPSyntaxTreeBuilder(bool isParserLogEnabled)
            : base(isParserLogEnabled)
        {
            // The virtual machine slot is null, so the parser executable is named on its own.
            mParserRunner.SetDefaultRunnerInfo(
                new ParserRunnerInfo(null, PHP_PARSER));
        }

        public override Tree.TreeNode Parse(
            string code,
            FileDescriptor descriptor)
        {
            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.PHPParser_BuildPlasticTrees);

            mLog.DebugFormat("Obtaining the syntax tree from the descriptor file");

            try
            {
                // These statics are shared with the other builders, so each parse sets all four
                // again instead of relying on a previous run.
                Tree.Declaration.BEGIN_SEPARATOR = "{";
                Tree.Declaration.NOT_ALLOWED_MOVE_ALIASES = mNotAllowedMoveAliases;
                Tree.Declaration.NOT_ALLOWED_RENAME_ALIASES = mNotAllowedRenameAliases;
                Tree.PropertyDeclaration.BODY_KEYWORDS = null;

                return GetProcessFile(
                      Tree.Language.PHP,
                      code,
                      descriptor,
                      mIsParserLogEnabled);
            }
            catch (System.Exception ex)
            {
                mLog.DebugFormat("Error obtaining the syntax tree from the descriptor file: {0}", ex.Message);
                mLog.DebugFormat("Stack trace: {0}", ex.StackTrace);
                return null;
            }
            finally
            {
                SemanticTimer.Get().StopTimer(
                    SemanticTimer.Type.PHPParser_BuildPlasticTrees);
            }
        }

        /// <summary>
        /// Runs once, before first use. Field and namespace aliases go into the move list but not
        /// the rename list. Include, use and directive aliases go into both.
        /// </summary>
        static PHPSyntaxTreeBuilder()
        {
            mNotAllowedMoveAliases = new List<string>();
            mNotAllowedMoveAliases.AddRange(PHPDeclarationAlias.IncludeAliases);
            mNotAllowedMoveAliases.Add(PHPDeclarationAlias.Use);
            mNotAllowedMoveAliases.Add(PHPDeclarationAlias.Namespace);
            mNotAllowedMoveAliases.AddRange(PHPDeclarationAlias.FieldAliases);
            mNotAllowedMoveAliases.AddRange(PHPDeclarationAlias.DirectiveAliases);

            mNotAllowedRenameAliases = new List<string>();
            mNotAllowedRenameAliases.AddRange(PHPDeclarationAlias.IncludeAliases);
            mNotAllowedRenameAliases.Add(PHPDeclarationAlias.Use);
            mNotAllowedRenameAliases.AddRange(PHPDeclarationAlias.DirectiveAliases);
        }
    }
}
