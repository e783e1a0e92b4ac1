/*
 * Process-wide name comparer: Get lazily creates one shared instance, and Init plugs in an
 * INameComparer. Before Init runs, names compare by exact ordinal string equality.
 */
namespace Codice.CM.Common.Tree
{
    public class FSComparer
    {
        public void Init(INameComparer nameComparer)
        {
            mNameComparer = nameComparer;
        }

        public static FSComparer Get()
        {
            if (mInstance == null)
                mInstance = new FSComparer();
            return mInstance;
        }

        public bool IsSameName(string nameA, string nameB)
        {
            if (mNameComparer == null)
                return nameA == nameB;
            return mNameComparer.IsSameName(nameA, nameB);
        }

        static FSComparer mInstance;
        INameComparer mNameComparer;
    }
}
