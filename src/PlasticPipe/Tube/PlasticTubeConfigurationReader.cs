/*
 * Loads tube credentials and a server name from a small text file. The first line is
 * user:password, and an optional second line is the server, defaulting to "tunnel.example". The
 * file path is resolved once and cached. A missing or malformed file yields null rather than an
 * exception.
 */
using System;
using System.IO;
using System.Reflection;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe.Tube
{
    public static class PlasticTubeConfigurationReader
    {
        public static PlasticTubeConfiguration ReadConfiguration()
        {
            string conf_file_path = GetTubeConfigurationFilePath();

            if (!File.Exists(conf_file_path))
            {
                mLog.Debug("'tube.conf' file does't exists");
                return null;
            }

            string[] conf_file_lines = File.ReadAllLines(conf_file_path);

            if (conf_file_lines.Length < 1)
            {
                mLog.Error("Wrong 'tube.conf' format (wrong number of lines)");
                return null;
            }

            // Splitting into at most two parts lets the password contain colons: "u:p:w" gives
            // user "u" and password "p:w". A line with no colon gives one part and is rejected.
            string[] cred = conf_file_lines[0].Split(new char[] { ':' }, 2);

            if (cred.Length < 2)
            {
                mLog.Error("Wrong 'tube.conf' format (wrong auth spec user:passwd)");
                return null;
            }

            string user = cred[0];
            string passwd = cred[1];

            // Any lines after the second are ignored.
            string server = conf_file_lines.Length == 1 ?
                "tunnel.example" : conf_file_lines[1];

            PlasticTubeConfiguration tube_conf =
                new PlasticTubeConfiguration(user, passwd, server);
            return tube_conf;
        }

        public static void SetTubeConfigurationFilePath(string path)
        {
            mTubeConfPath = path;
        }

        internal static string GetTubeConfigurationFilePath()
        {
            // A path set through SetTubeConfigurationFilePath wins. Setting it to null makes the
            // next call recompute the default beside the executing assembly and cache it.
            if (mTubeConfPath != null)
                return mTubeConfPath;

            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            mTubeConfPath = Path.Combine(dir, TUBE_CONF_FILE);
            return mTubeConfPath;
        }

        static string mTubeConfPath = null;

        const string TUBE_CONF_FILE = "tube.conf";

        static ILog mLog = LogManager.GetLogger("Tube");
    }
}
