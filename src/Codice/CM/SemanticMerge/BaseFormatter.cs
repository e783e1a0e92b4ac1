/*
 * Container body marks are kept out of the subclass formatter's hands by turning each mark into a
 * line comment first, formatting, and then removing the comment prefix again. Subclasses supply
 * the comment prefix and the formatting itself.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public abstract class BaseFormatter : IFormatter
    {
        public string Format(string code)
        {
            // Null or empty input is returned as it is and never reaches the subclass.
            if (string.IsNullOrEmpty(code))
            {
                return code;
            }

            code = CommentBodyMark(code);
            code = FormatCode(code);
            return UncommentBodyMark(code);
        }

        string CommentBodyMark(string code)
        {
            return code.Replace(
                ContainerDeclaration.GetBodyMark(),
                GetCommentLineMark() + ContainerDeclaration.GetBodyMark());
        }

        string UncommentBodyMark(string code)
        {
            return code.Replace(
                GetCommentLineMark() + ContainerDeclaration.GetBodyMark(),
                ContainerDeclaration.GetBodyMark());
        }

        public abstract string FormatDocument(string code);
        protected abstract string GetCommentLineMark();
        protected abstract string FormatCode(string code);
    }
}
