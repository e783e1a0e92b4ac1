/*
 * Holds an immutable color as four components, and can unpack a 32-bit ARGB integer with alpha in
 * the top byte and blue in the lowest.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class ArgbColor
    {
        int mAlpha;
        int mRed;
        int mGreen;
        int mBlue;

        public int A { get { return mAlpha; } }
        public int R { get { return mRed; } }
        public int G { get { return mGreen; } }
        public int B { get { return mBlue; } }

        public ArgbColor(int alpha, int red, int green, int blue)
        {
            mAlpha = alpha;
            mRed = red;
            mGreen = green;
            mBlue = blue;
        }

        public static ArgbColor GetColor(int argb)
        {
            // Masking with 255 keeps only the shifted byte, because >> on a negative int fills
            // with sign bits; 0x80FF0000 gives alpha 128 and red 255.
            int alpha = (255 & (argb >> 24));
            int red = (255 & (argb >> 16));
            int green = (255 & (argb >> 8));
            int blue = (255 & argb);

            return new ArgbColor(alpha, red, green, blue);
        }
    }
}
