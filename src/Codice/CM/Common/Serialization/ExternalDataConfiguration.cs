/*
 * Reads a plain-text list of external data locations. Each line is trimmed, blank lines and lines
 * starting with '#' are skipped, and the rest are returned in file order; a missing file gives an
 * empty list rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    public class ExternalDataConfiguration
    {
        public static List<string> GetExternalDataLocations(string configFile)
        {
            List<string> result = new List<string>();

            if (!File.Exists(configFile))
                return result;

            TextReader reader = new StreamReader(configFile);

            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == String.Empty || line.StartsWith("#"))
                        continue;
                    result.Add(line);
                }
            }
            finally
            {
                reader.Close();
            }
            return result;
        }
    }
}
