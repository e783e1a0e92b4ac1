/*
 * Immutable pair of left and right strings, which an XDiffIcon holds as its content.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class XDiffContent
    {
        public string Left
        {
            get { return mLeft; }
        }

        public string Right
        {
            get { return mRight; }
        }

        public XDiffContent(string left, string right)
        {
            mLeft = left;
            mRight = right;
        }

        string mLeft;
        string mRight;
    }
}
