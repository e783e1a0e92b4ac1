/*
 * File names of the merge tool's settings file and its colour settings file.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public static class ConfigFiles
    {
        public const string MERGETOOL_CONFIG_FILE = "mergetool.conf";
        public const string MERGETOOL_COLORS_CONFIG_FILE = "mergetoolcolors.conf";
    }
}
