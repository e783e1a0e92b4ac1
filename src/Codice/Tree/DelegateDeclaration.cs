/*
 * Declaration of a delegate that adds a return type, modifiers and parameters to the base fields.
 * The two constructors differ only in whether start and end offsets are recorded. Each protected
 * Testing setter replaces one property. Only the modifiers setter also patches Text, by replacing
 * the first literal occurrence of the old joined modifiers; return type and parameters change
 * without touching Text.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
   public class DelegateDeclaration : Declaration, Parametrizable, IModifiable, IReturnableType
   {
      public string ReturnType { get; private set; }
      public List<string> Modifiers { get; private set; }
      public List<ParameterDeclaration> Parameters { get; private set; }

      public DelegateDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string returnType,
         List<string> modifiers,
         List<ParameterDeclaration> parameters)
         : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text)
      {
         ReturnType = returnType;
         Modifiers = modifiers;
         Parameters = parameters;
      }

      public DelegateDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string returnType,
         List<string> modifiers,
         List<ParameterDeclaration> parameters,
         int startOffset,
         int endOffset)
         : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
      {
         ReturnType = returnType;
         Modifiers = modifiers;
         Parameters = parameters;
      }

      protected static void SetReturnTypeTesting(DelegateDeclaration node, string returnType)
      {
         node.ReturnType = returnType;
      }

      protected static void SetModifiersTesting(DelegateDeclaration node, List<string> modifiers)
      {
         // Example: old modifiers ["public"] and new ["internal", "static"] turn the first "public
         // " in Text into "internal static ". A null old list joins to "", so the new text is
         // inserted at the start.
         ReplaceFirstOccurrenceInText(node, GetText(node.Modifiers), GetText(modifiers));
         node.Modifiers = modifiers;
      }

      protected static void SetParametersTesting(DelegateDeclaration node, List<ParameterDeclaration> parameters)
      {
         node.Parameters = parameters;
      }
   }
}
