/*
 * Holds three public integer lists for source, base and destination, created empty. Because they
 * are public fields, callers can replace them as well as fill them.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class ThreeWayVirtualLinesMapping
    {
        public List<int> Src;
        public List<int> Base;
        public List<int> Dst;

        public ThreeWayVirtualLinesMapping()
        {
            Src = new List<int>();
            Base = new List<int>();
            Dst = new List<int>();
        }
    }
}
