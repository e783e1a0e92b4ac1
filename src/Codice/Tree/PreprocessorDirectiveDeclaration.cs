/*
 * Declaration for a preprocessor directive with null attributes and empty comment lists; start and
 * end offsets are recorded in every case.
 */
namespace Codice.Tree
{
   public class PreprocessorDirectiveDeclaration : Declaration
   {
      public PreprocessorDirectiveDeclaration(
         string identifier,
         string alias,
         string text,
         LocationSpan span,
         int startOffset,
         int endOffset
      ) : base(identifier, alias, null, null, null, span, text, startOffset, endOffset)
      {
      }
   }
}
