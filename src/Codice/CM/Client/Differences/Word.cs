/*
 * One word of a line, with its start and end positions and its text. Equality and hashing use only
 * the text, so the same word at different positions compares equal.
 */
namespace Codice.CM.Client.Differences
{
    public class Word
    {
        int mInitialPosition;
        int mEndPosition;
        string mWordContent;
        int mHashCodeToCompare = -1;

        public Word(int initial, int end, string word)
        {
            mInitialPosition = initial;
            mEndPosition = end;
            mWordContent = word;
        }

        public int InitialPosition { get { return mInitialPosition; } }
        public int EndPosition { get { return mEndPosition; } }
        public string WordContent { get { return mWordContent; } }

        public override int GetHashCode()
        {
            // The hash is computed once on first use, with -1 marking it as not yet computed.
            if (mHashCodeToCompare == -1)
                mHashCodeToCompare = mWordContent.GetHashCode();

            return mHashCodeToCompare;
        }

        public override bool Equals(object obj)
        {
            Word word = obj as Word;

            if (word == null)
                return false;

            return (GetHashCode() == word.GetHashCode());
        }
    }
}
