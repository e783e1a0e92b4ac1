/*
 * Maps a mode name to SEIDWorkingMode, ignoring case. It falls back to NameWorkingMode whenever
 * parsing throws, including for null or unknown names.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class SEIDWorkingModeConverter
    {
        public static SEIDWorkingMode GetEnumWorkingMode(string mode)
        {
            try
            {
                return (SEIDWorkingMode)Enum.Parse(typeof(SEIDWorkingMode), mode, true);
            }
            catch
            {
                return SEIDWorkingMode.NameWorkingMode;
            }
        }
    }
}
