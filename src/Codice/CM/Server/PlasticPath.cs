/*
 * Tests whether strA begins with strB through the culture-sensitive String.StartsWith(string)
 * overload.
 */
using System;

namespace Codice.CM.Server
{
    public class PlasticPath
    {
        public static bool StartsWith(string strA, string strB)
        {
            return strA.StartsWith(strB);
        }
    }
}
