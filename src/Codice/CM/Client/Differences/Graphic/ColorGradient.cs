/*
 * Produces a list of colors running from an initial to a final color. It first builds a base list
 * of up to 255 interpolated opaque colors. Each inner step then takes the base entry at its
 * proportional position, while the first and last entries are the given colors themselves.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class ColorGradient
    {
        public static List<ArgbColor> GetGradients(
            ArgbColor initialColor, ArgbColor finalColor, int steps)
        {
            // The base list is capped at 255 entries, so more steps than that reuse base colors.
            List<ArgbColor> colorsCollection = CreateColorList(
                steps > 255 ? 255 : steps, initialColor, finalColor);

            List<ArgbColor> gradientColorList = new List<ArgbColor>(
                steps);

            // One step yields only the final color; two steps yield the initial and final colors
            // with no lookup.
            if (steps == 1)
            {
                gradientColorList.Add(finalColor);
                return gradientColorList;
            }

            gradientColorList.Add(initialColor);

            for (int i = 1; i < steps - 1; i++)
            {
                gradientColorList.Add(GetColorByIndex(i, colorsCollection, steps));
            }

            gradientColorList.Add(finalColor);
            return gradientColorList;
        }

        static ArgbColor GetColorByIndex(int index,
            List<ArgbColor> colorBaseList, int steps)
        {
            // With steps 4 and a 4-entry base list, index 1 maps to Math.Round(0.75)=1 and index 2
            // to Math.Round(1.5)=2.
            int relativeIndex = (int)Math.Round((double)index / steps *
                                                (colorBaseList.Count - 1));
            return colorBaseList[relativeIndex];
        }

        static List<ArgbColor> CreateColorList(int totalGradienColors,
            ArgbColor initialColor, ArgbColor finalColor)
        {
            List<ArgbColor> colorsCollection = new List<ArgbColor>(
                totalGradienColors);

            for (int i = 0; i < totalGradienColors; i++)
            {
                int red = Interpolate(initialColor.R, finalColor.R,
                                      i, totalGradienColors);

                int green = Interpolate(initialColor.G, finalColor.G,
                                        i, totalGradienColors);

                int blue = Interpolate(initialColor.B, finalColor.B,
                                       i, totalGradienColors);

                colorsCollection.Add(new ArgbColor(255, red, green, blue));
            }

            return colorsCollection;
        }

        /// <summary>
        /// Multiplies before dividing, so integer truncation is applied once; going from 0 to 255
        /// over 4 steps gives 0, 63, 127, 191.
        /// </summary>
        static int Interpolate(int begin, int end, int step, int maxStep)
        {
            return begin + (end - begin) * step / maxStep;
        }
    }
}
