/*
 * Container declaration for a type that adds modifiers and a list of inherited names. Both
 * constructors turn a null inheritance list into an empty one, so AddInheritance can append right
 * after construction. Modifiers are stored as given. The protected setters either change
 * modifiers, also patching Text at the first literal match, or replace the inheritance list.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
   public class TypeDeclaration : ContainerDeclaration, IModifiable
   {
      public List<string> Modifiers { get; protected set; }
      public List<string> Inheritance { get; protected set; }

      public TypeDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string endText,
         List<string> modifiers,
         List<string> inheritance)
      : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, endText)
    {
         Modifiers = modifiers;
         Inheritance = inheritance ?? new List<string>();
      }

      public TypeDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string endText,
         List<string> modifiers,
         List<string> inheritance,
         int startOffset,
         int endOffset)
      : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, endText, startOffset, endOffset)
      {
         Modifiers = modifiers;
         Inheritance = inheritance ?? new List<string>();
      }

      protected static void SetModifiersTesting(TypeDeclaration declaration, List<string> modifiers)
      {
         ReplaceFirstOccurrenceInText(declaration, GetText(declaration.Modifiers), GetText(modifiers));
         declaration.Modifiers = modifiers;
      }

      protected static void SetInheritanceTesting(TypeDeclaration declaration, List<string> inheritance)
      {
         // Replaces the list as given; a null here makes Inheritance null, after which
         // AddInheritance throws.
         declaration.Inheritance = inheritance;
      }

      public void AddInheritance(string baseClass)
      {
         // Only the list changes; Text still shows the old inheritance.
         Inheritance.Add(baseClass);
      }
   }
}
