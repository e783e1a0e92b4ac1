/*
 * Holds a color as four float channels and converts between HSL and RGB. FromHSLA turns hue,
 * saturation and lightness in the 0 to 1 range into channels, while H, S and L recompute those
 * values from R, G and B on each read.
 */
namespace CodiceApp
{
    public class ColorRGB
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public ColorRGB(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static ColorRGB FromHSL(float H, float S, float L)
        {
            return FromHSLA(H, S, L, 1);
        }

        public static ColorRGB FromHSLA(double H, double S, double L, float A)
        {
            if (A > 1)
                A = 1;

            // Starting every channel at L leaves a gray when v is not positive, as with L = 0.
            double r = L, g = L, b = L;

            double v = (L <= 0.5) ? (L * (1.0 + S)) : (L + S - L * S);

            if (v > 0)
            {
                double m = L + L - v;
                double sv = (v - m) / v;
                // Scaling by 6 splits the hue circle into six sextants: the integer part picks the
                // case below and fract is the position inside it, across which mid1 and mid2 move
                // between m and v.
                H *= 6.0;
                int sextant = (int)H;
                double fract = H - sextant;
                double vsf = v * sv * fract;
                double mid1 = m + vsf;
                double mid2 = v - vsf;


                // For H = 0, S = 1, L = 0.5: v = 1, m = 0, sextant 0, fract 0, so r = 1, g = 0, b
                // = 0, which is pure red.
                switch (sextant)
                {
                    case 0:
                        r = v;
                        g = mid1;
                        b = m;
                        break;
                    case 1:
                        r = mid2;
                        g = v;
                        b = m;
                        break;
                    case 2:
                        r = m;
                        g = v;
                        b = mid1;
                        break;
                    case 3:
                        r = m;
                        g = mid2;
                        b = v;
                        break;
                    case 4:
                        r = mid1;
                        g = m;
                        b = v;
                        break;
                    case 5:
                        r = v;
                        g = m;
                        b = mid2;
                        break;
                }
            }

            return new ColorRGB((float)r, (float)g, (float)b, A);
        }

        /// <summary>
        /// Hue is returned as a fraction of a turn from 0 to 1; for R = 0, G = 0, B = 1, blue is
        /// the maximum, h = 4, which is 240 degrees and returns 0.667.
        /// </summary>
        public float H
        {
            get
            {
                // Equal channels have no hue, and returning here avoids dividing by a zero range
                // below.
                if (R == G && G == B)
                    return 0;

                float h = 0;
                float max = System.Math.Max(G, R);

                max = System.Math.Max(B, max);

                float min = System.Math.Min(G, R);

                min = System.Math.Min(B, min);

                float delta_Max_Min = max - min;

                if (R == max)
                {
                    h = (G - B) / delta_Max_Min; // between yellow & magenta
                }
                else if (G == max)
                {
                    h = 2 + (B - R) / delta_Max_Min; // between cyan & yellow
                }
                else if (B == max)
                {
                    h = 4 + (R - G) / delta_Max_Min; // between magenta & cyan
                }

                h *= 60; // degrees

                if (h < 0)
                    h += 360;

                return h / 360;
            }
        }

        public float S
        {
            get
            {
                float max = System.Math.Max(G, R);

                max = System.Math.Max(B, max);

                float min = System.Math.Min(G, R);

                min = System.Math.Min(B, min);

                float delta_Max_Min = max - min;

                if (delta_Max_Min == 0)
                    return delta_Max_Min;

                float sum = (max + min) / 2;

                // For pure red the lightness is 0.5, so the saturation is (1 - 0) / (1 + 0) = 1.
                if (sum <= 0.5)
                {
                    return (max - min) / (max + min);
                }

                return (max - min) / (2 - max - min);
            }
        }

        public float L
        {
            get
            {
                float max = System.Math.Max(G, R);

                max = System.Math.Max(B, max);

                float min = System.Math.Min(G, R);

                min = System.Math.Min(B, min);

                return (max + min) / 2;
            }
        }
    }
}
