using System.Collections.Generic;

namespace Codice.Tree
{
    /// <summary>
    /// One bracketed attribute list, such as [A, B(1)]; each attribute in it keeps its name and
    /// arguments apart.
    /// </summary>
    public class AttributeDeclaration : Declaration
    {
        public class Attribute
        {
            public string Identifier { get; private set; }
            public List<string> Parameters { get; private set; }

            /// <summary>
            /// Null parameters mean the attribute has no argument list at all; an empty list
            /// means "()".
            /// </summary>
            public Attribute(string identifier, List<string> parameters)
            {
                Identifier = identifier;
                Parameters = parameters;
            }

            public override bool Equals(object obj)
            {
                Attribute attribute = obj as Attribute;

                if (attribute == null)
                    return false;

                if (Identifier != attribute.Identifier)
                    return false;

                return AreEqual(Parameters, attribute.Parameters);
            }

            public override int GetHashCode()
            {
                return Identifier == null ? 0 : Identifier.GetHashCode();
            }
        }

        public List<Attribute> Attributes { get; private set; }

        /// <summary>
        /// An attribute list seen only as part of another declaration: it holds its text and
        /// attributes, with no name or span of its own.
        /// </summary>
        public AttributeDeclaration(string text)
            : base(null, null, null, null, null, LocationSpan.Default, text)
        {
            Attributes = new List<Attribute>();
        }

        public AttributeDeclaration(
            string identifier,
            string alias,
            List<string> leadingComments,
            List<string> trailingComments,
            LocationSpan locationSpan,
            string text,
            List<Attribute> attributes)
            : base(identifier, alias, null, leadingComments, trailingComments, locationSpan, text)
        {
            Attributes = attributes ?? new List<Attribute>();
        }

        public void AddAttribute(Attribute attribute)
        {
            Attributes.Add(attribute);
        }

        /// <summary>
        /// Two attribute lists are equal when they hold equal attributes in the same order; their
        /// text and layout do not count.
        /// </summary>
        public override bool Equals(object obj)
        {
            AttributeDeclaration declaration = obj as AttributeDeclaration;

            if (declaration == null)
                return false;

            return AreEqual(Attributes, declaration.Attributes);
        }

        public override int GetHashCode()
        {
            return Attributes.Count;
        }

        static bool AreEqual<T>(List<T> list1, List<T> list2)
        {
            if (list1 == null || list2 == null)
                return list1 == list2;

            if (list1.Count != list2.Count)
                return false;

            for (int i = 0; i < list1.Count; i++)
            {
                if (!Equals(list1[i], list2[i]))
                    return false;
            }

            return true;
        }
    }
}
