/*
 * Wraps a text body as an IDiffComparable whose elements are its words, so two bodies can be
 * diffed word by word. The constructor keeps the raw text and splits it once into the word list.
 * Equality compares the raw text, not the words.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    internal class BodyDiffComparableProxy : IDiffComparable
    {
        /// <summary>
        /// Shared with NodeModificationMeasurer.CountWords, so word weights there split text
        /// exactly as diffed bodies are split here.
        /// </summary>
        internal static readonly char[] WORD_SEPARATOR_CHARS = new char[]{
            ' ', '\r', '\n', '(', ')', ';', '\t', '.', '\r', '\n', '{', '}', ';', ','
        };

        internal BodyDiffComparableProxy(string body)
        {
            mText = body;
            mElements = BuildElements(body);
        }

        public int NumElements { get { return mElements.Count; } }

        public object GetElement(int index)
        {
            return mElements[index];
        }

        public IList<string> GetElements()
        {
            return mElements;
        }

        public bool Equals(IDiffComparable file)
        {
            if (this == file)
                return true;

            BodyDiffComparableProxy body = file as BodyDiffComparableProxy;

            if (body == null)
                return false;

            // Only another proxy with identical text is equal, so "Foo( a)" and "Foo(a)" differ
            // even though their words match.
            return mText == body.mText;
        }

        IList<string> BuildElements(string body)
        {
            // Null or empty text yields zero elements instead of calling Split on null.
            if (string.IsNullOrEmpty(body))
                return new List<string>(0);

            // Runs of separators give no empty entries: "Foo(a, b);" becomes Foo, a, b.
            return body.Split(WORD_SEPARATOR_CHARS,
                System.StringSplitOptions.RemoveEmptyEntries);
        }

        string mText;
        IList<string> mElements;
    }
}
