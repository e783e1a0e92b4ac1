/*
 * Rename stores the new Identifier first, then rewrites the text starting only from the offset
 * GetLeadingCommentsEnd returns, so a mention of the name inside a leading comment is not
 * replaced.
 */
using System.Text.RegularExpressions;

namespace Codice.Tree
{
    /// <summary>
    /// Gives a declaration a new name, in its Identifier and in its text: the first whole-word
    /// occurrence of the old name after the leading comments is replaced.
    /// </summary>
    public static class DeclarationRenamer
    {
        public static void Rename(Declaration declaration, string newIdentifier)
        {
            string oldIdentifier = declaration.Identifier;
            declaration.Identifier = newIdentifier;

            if (string.IsNullOrEmpty(oldIdentifier) || declaration.Text == null)
                return;

            // The lookarounds reject a neighbouring letter, digit or underscore, so old name "Foo"
            // skips "FooBar" and "_Foo"; Escape makes characters such as '.' literal.
            Regex identifierRegex = new Regex(
                "(?<![\\w])" + Regex.Escape(oldIdentifier) + "(?![\\w])");

            Match match = identifierRegex.Match(
                declaration.Text, GetLeadingCommentsEnd(declaration));

            if (!match.Success)
                return;

            declaration.Text = declaration.Text.Substring(0, match.Index) +
                newIdentifier +
                declaration.Text.Substring(match.Index + match.Length);
        }

        static int GetLeadingCommentsEnd(Declaration declaration)
        {
            int result = 0;

            // Each comment is searched from where the previous one ended, and a comment that is
            // not found is skipped. For "// a\n// b\nclass A", the result goes 0, then 4, then 9.
            foreach (string comment in declaration.LeadingComments)
            {
                if (string.IsNullOrEmpty(comment))
                    continue;

                int index = declaration.Text.IndexOf(comment, result);

                if (index < 0)
                    continue;

                result = index + comment.Length;
            }

            return result;
        }
    }
}
