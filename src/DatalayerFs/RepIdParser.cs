/*
 * Turns a repository directory name into a RepId. After a case-insensitive "rep_" prefix comes
 * either one unsigned id or two ids joined by "_", so "rep_12" gives RepId(12) and "REP_3_7" gives
 * RepId(3, 7).
 */
using System;
using Codice.CM.Common;

namespace DatalayerFs
{
    internal static class RepIdParser
    {
        internal static RepId GetRepIdFromDirName(string repDirName)
        {
            if (!repDirName.ToLower().StartsWith(REP_DIR_PREFIX))
                throw new Exception(string.Format(
                    "Invalid directory name: '{0}'. It must start with '{1}'",
                    repDirName, REP_DIR_PREFIX));

            string repData = repDirName.Substring(REP_DIR_PREFIX.Length);

            if (!repData.Contains(ID_SEPARATOR.ToString()))
                return new RepId(ParseId(repData, repDirName));

            string[] repIds = repData.Split(
                ID_SEPARATOR,
                StringSplitOptions.None);

            // A third part, as in "rep_1_2_3", is rejected here.
            if (repIds.Length != 2)
                throw new Exception(string.Format(
                    "Invalid module specification: '{0}'.",
                    repDirName));

            return new RepId(
                ParseId(repIds[0], repDirName),
                ParseId(repIds[1], repDirName));
        }

        static uint ParseId(string idText, string repDirName)
        {
            uint id;
            // TryParse fails on empty text, negative numbers and values above uint.MaxValue, so
            // "rep_" and "rep_5_" both throw.
            if (!uint.TryParse(idText, out id))
                throw new Exception(string.Format(
                    "Invalid ID in repository name '{0}'",
                    repDirName));
            return id;
        }

        const string REP_DIR_PREFIX = "rep_";
        const char ID_SEPARATOR = '_';
    }
}
