/*
 * Static predicates that compare two declarations for type equality (runtime type plus alias),
 * full equality, rename and modification. Every check but EqualsType first calls EqualsType, so
 * declarations of different kinds or aliases are never reported as equal, renamed or modified.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class DeclarationComparer
    {
        public static bool EqualsType(
            Declaration srcDeclaration,
            Declaration dstDeclaration)
        {
            return srcDeclaration.GetType().Equals(dstDeclaration.GetType()) &&
                srcDeclaration.Alias == dstDeclaration.Alias;
        }

        public static bool EqualsDeclaration(
            Declaration srcDeclaration,
            Declaration dstDeclaration)
        {
            if (!EqualsType(
                srcDeclaration,
                dstDeclaration))
                return false;

            // Text is compared exactly here, with no formatter or compare options, unlike
            // Modifies.
            if (srcDeclaration.Text != dstDeclaration.Text)
                return false;

            if (!ContainerDeclaration.IsContainer(srcDeclaration))
                return true;

            // if this is a container, check end text
            ContainerDeclaration currentDeclaration = srcDeclaration as ContainerDeclaration;
            ContainerDeclaration dstContainer = dstDeclaration as ContainerDeclaration;

            // EqualsType already ensured both share a runtime type, so dstContainer is a
            // ContainerDeclaration whenever the source one is.
            return (currentDeclaration.EndText == dstContainer.EndText);
        }

        internal static bool Renames(Declaration srcDeclaration, Declaration dstDeclaration)
        {
            if (!EqualsType(srcDeclaration, dstDeclaration))
                return false;

            return srcDeclaration.Identifier != dstDeclaration.Identifier;
        }

        internal static bool Modifies(
            Declaration srcDeclaration,
            Declaration dstDeclaration,
            CompareOptions options,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            if (!EqualsType(srcDeclaration, dstDeclaration))
                return false;

            // The source text is taken with the destination's identifier, so a pure rename does
            // not count as a modification; true means the texts differ under the given options and
            // formatter.
            return !TextComparer.Compare(
                srcDeclaration.GetTextWithIdentifier(dstDeclaration.Identifier),
                dstDeclaration.GetText(),
                options,
                textSettings,
                formatter);
        }
    }
}
