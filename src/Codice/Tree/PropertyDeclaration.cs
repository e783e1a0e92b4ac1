/*
 * Declaration of a property that adds a type, modifiers and body text. Only subclasses can set
 * Type and Modifiers, while Body is publicly settable. Each protected Testing setter updates one
 * property. The modifiers and body setters also rewrite Text, but the type setter does not.
 */
using System;
using System.Collections.Generic;

namespace Codice.Tree
{
   public class PropertyDeclaration : Declaration, IBodyDeclaration, IModifiable, ITypable
   {
      public string Type { get; protected set; }
      public List<string> Modifiers { get; protected set; }
      public string Body { get; set; }

      public static string[] BODY_KEYWORDS;

      public PropertyDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string type,
         string body,
         List<string> modifiers)
      : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text)
      {
         Type = type;
         Body = body;
         Modifiers = modifiers;
      }

      public PropertyDeclaration(
         string identifier,
         string alias,
         List<AttributeDeclaration> attributes,
         List<string> leadingComments,
         List<string> trailingComments,
         LocationSpan locationSpan,
         string text,
         string type,
         string body,
         List<string> modifiers,
         int startOffset,
         int endOffset)
      : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
      {
         Type = type;
         Body = body;
         Modifiers = modifiers;
      }
 
      protected static void SetTypeTesting(PropertyDeclaration node, string type)
      {
         // Text is not updated.
         node.Type = type;
      }

      protected static void SetModifiersTesting(PropertyDeclaration node, List<string> modifiers)
      {
         // The old modifiers, joined with a space after each, are replaced at their first literal
         // occurrence in Text; if there is no match, Text is unchanged.
         ReplaceFirstOccurrenceInText(node, GetText(node.Modifiers), GetText(modifiers));
         node.Modifiers = modifiers;
      }

      protected static void SetBodyTesting(PropertyDeclaration node, string body)
      {
         // string.Replace changes every occurrence: a body "{ get; }" appearing twice in Text
         // changes in both places. A null or empty Body makes Replace throw.
         node.Text = node.Text.Replace(node.Body, body);
         node.Body = body;
      }
   }
}
