namespace Codice.Tree
{
    /// <summary>
    /// An #if/#ifdef/#ifndef ... #endif block: Text is the opening directive, EndText the closing
    /// one, and the declarations inside are its children.
    /// </summary>
    public class ConditionalInclusionDeclaration : ContainerDeclaration
    {
        public ConditionalInclusionDeclaration(
            string identifier,
            string alias,
            LocationSpan locationSpan,
            string text,
            string endText,
            int startOffset,
            int endOffset)
            : base(identifier, alias, null, null, null, locationSpan, text, endText, startOffset, endOffset)
        {
        }
    }
}
