/*
 * Writes a tube configuration to the path the reader uses, in the format the reader parses.
 * Because the reader splits at the first colon, the user name must not contain ':', though the
 * password may.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace PlasticPipe.Tube
{
    public static class PlasticTubeConfigurationWriter
    {
        public static void WriteConfiguration(PlasticTubeConfiguration conf)
        {
            string tubeConfigurationFile = PlasticTubeConfigurationReader.GetTubeConfigurationFilePath();

            List<string> lines = new List<string>(2);

            lines.Add(string.Format("{0}:{1}", conf.UserName, conf.Password));

            // The default server is left out because the reader puts it back when the file has a
            // single line.
            if (conf.Server != "tunnel.example")
            {
                lines.Add(conf.Server);
            }

            File.WriteAllLines(tubeConfigurationFile, lines.ToArray());
        }
    }
}
