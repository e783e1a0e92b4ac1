/*
 * Declaration of a method that adds a return type, modifiers, parameters, an initializer and body
 * text. Both constructors store the values as given, and the longer one also records offsets. The
 * protected Testing setters update a property; those for return type, modifiers and body also
 * patch Text, while SetInitializerTesting changes the property alone.
 */
using System;
using System.Collections.Generic;

namespace Codice.Tree
{
    public class MethodDeclaration : Declaration, Parametrizable, IBodyDeclaration, IModifiable, IReturnableType
    {
        public string ReturnType { get; private set; }
        public string Initializer { get; private set; }
        public List<string> Modifiers { get; private set; }
        public List<ParameterDeclaration> Parameters { get; private set; }
        public string Body { get; set; }

        public MethodDeclaration(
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
          string initializer,
          string body)
        : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text)
        {
            ReturnType = returnType;
            Modifiers = modifiers;
            Parameters = parameters;
            Initializer = initializer;
            Body = body;
        }

        public MethodDeclaration(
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
          string initializer,
          string body,
          int startOffset,
          int endOffset)
        : base(identifier, alias, attributes, leadingComments, trailingComments, locationSpan, text, startOffset, endOffset)
        {
            ReturnType = returnType;
            Modifiers = modifiers;
            Parameters = parameters;
            Initializer = initializer;
            Body = body;
        }

        protected static void SetReturnTypeTesting(MethodDeclaration node, string returnType)
        {
            // The first literal match anywhere in Text is replaced, with no word boundaries. For
            // example, old type "int" also matches inside "internal" if that word comes first.
            ReplaceFirstOccurrenceInText(node, node.ReturnType, returnType);
            node.ReturnType = returnType;
        }

        protected static void SetReturnTypeTestingVB(MethodDeclaration node, string returnType)
        {
            // VB form: matches "As <type>" followed by CRLF, so it only finds a return type
            // written at a line end with Windows line breaks. For example, "As Integer\r\n"
            // becomes "As Long\r\n".
            ReplaceFirstOccurrenceInText(node, string.Format("As {0}\r\n", node.ReturnType), string.Format("As {0}\r\n", returnType));
            node.ReturnType = returnType;
        }

        protected static void SetInitializerTesting(MethodDeclaration node, string initializer)
        {
            node.Initializer = initializer;
        }

        protected static void SetModifiersTesting(MethodDeclaration node, List<string> modifiers)
        {
            // Each joined modifier is followed by a space, so for example "public static " is
            // swapped for the new joined list at its first occurrence.
            ReplaceFirstOccurrenceInText(node, GetText(node.Modifiers), GetText(modifiers));
            node.Modifiers = modifiers;
        }

        protected static void SetBodyTesting(MethodDeclaration node, string body)
        {
            // string.Replace changes every occurrence of the old body, not just the first. A null
            // or empty Body makes Replace throw.
            node.Text = node.Text.Replace(node.Body, body);
            node.Body = body;
        }
    }
}
