/*
 * Decides whether a deleted and an added declaration may be reported as a move, and whether a node
 * may take part in rename matching. Both checks reject by declaration kind and by alias lists held
 * on Declaration. For a property, rename matching also depends on HasBodyContent, which inspects
 * the property body's elements.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class MovedCandidateChecker
    {
        internal static bool CanBeMoved(
            TreeNode deleted,
            TreeNode added)
        {
            // Within the same file any kind of declaration may move. The kind and alias
            // restrictions below apply only across files.
            if (deleted.Declaration.FileIdentifier == added.Declaration.FileIdentifier)
                return true;

            if (deleted.Declaration is UsingDeclaration)
                return false;

            if (deleted.Declaration is NamespaceDeclaration)
                return false;

            if (deleted.Declaration is PropertyDeclaration)
                return false;

            if (deleted.Declaration is FieldDeclaration)
                return false;

            if (IsNotAllowedAlias(Declaration.NOT_ALLOWED_MOVE_ALIASES, deleted.Declaration.Alias))
                return false;

            return true;
        }

        internal static bool CanBeRenamed(
            TreeNode node)
        {
            if (node.Declaration is UsingDeclaration)
                return false;

            if (IsNotAllowedAlias(Declaration.NOT_ALLOWED_RENAME_ALIASES, node.Declaration.Alias))
                return false;
            
            // Declarations that are not properties pass here. A property passes only when its body
            // holds something besides the body keywords.
            return !(node.Declaration is PropertyDeclaration) ||
                HasBodyContent((node.Declaration as PropertyDeclaration));
        }

        static bool HasBodyContent(PropertyDeclaration propertyDeclaration)
        {
            IList<string> bodyElements = new BodyDiffComparableProxy(
                propertyDeclaration.Body).GetElements();

            // With no keyword list every element counts, so any non-empty body qualifies.
            // Otherwise the first element not in the list returns true; a body made only of
            // keywords, or an empty body, returns false.
            if (PropertyDeclaration.BODY_KEYWORDS == null)
                return bodyElements.Count > 0;

            foreach(string bodyElement in bodyElements)
            {
                if (PropertyDeclaration.BODY_KEYWORDS.Contains(bodyElement))
                    continue;

                return true;
            }

            return false;
        }

        static bool IsNotAllowedAlias(List<string> notAllowedAliases, string alias)
        {
            // A null list means that no alias is excluded.
            if (notAllowedAliases == null)
                return false;

            return notAllowedAliases.Contains(alias);
        }
    }
}
