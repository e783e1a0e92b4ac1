/*
 * Placeholder declaration whose identifier, alias and text are all "...", with no attributes,
 * comments or span.
 */
namespace Codice.Tree
{
   public class FakeDeclaration : Declaration
   {
      public FakeDeclaration()
      : base("...", "...", null, null, null, null, "...")
      {
      }
   }
}
