/*
 * Opens a browser for server administration. With a cloud-edition license it opens an installation
 * documentation page tagged with the current platform. Otherwise it loads the server configuration
 * from the arguments and opens the local web admin port. OpenBrowser picks the launch command per
 * platform.
 */
using System.Diagnostics;

using SecurityManager.License;

using Codice.CM.Server;
using Codice.Utils;

namespace Codice.CM.Loader.UriLauncher
{
    internal static class WebAdminUriLauncher
    {
        internal static int Run(LoaderArguments sargs)
        {
            if (IsCloudEdition())
            {
                // {0} receives the utm source and {1} the page fragment, so on Windows this yields
                // utm_source=win and the fragment Windows.
                string url = string.Format(
                    TARGET_URI_DOC_FOR_CLOUD_ED_FORMAT,
                    GetPlatformUtmSource(),
                    GetPlatformUriSection());
                OpenBrowser(url);
                return 0;
            }
            
            // Loaded first so that ServerConf.Get() below reads the configuration built from these
            // arguments.
            LoaderApp.InitConfiguration(sargs);
            
            OpenBrowser("http://127.0.0.1:" +
                    ServerConf.Get().GetWebAdminToolPort().ToString());
            return 0;
        }

        public static void OpenBrowser(string url)
        {
            if (PlatformIdentifier.IsMac())
                Process.Start("open", url);
            else if (PlatformIdentifier.IsWindows())
                {
                    // Ampersand character has a different meaning on the WINNT shell
                    // https://stackoverflow.com/questions/4726068/from-the-windows-command-prompt-how-do-you-use-the-start-command-with-an-ampers
                    url = url.Replace("&", "^&");
                    
                    // For example, "a?x=1&y=2" has become "a?x=1^&y=2" above. cmd then runs
                    // hidden, without shell execution or a console window, while start hands the
                    // whole URL to the default handler.
                    ProcessStartInfo launchCommand = new ProcessStartInfo
                    {
                        FileName = "cmd",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        Arguments = "/c start " + url
                    };

                Process.Start(launchCommand);
            }
            else
                Process.Start("xdg-open", url);
        }

        static string GetPlatformUriSection()
        {
            // Mac is checked before Windows, and anything else falls back to Linux;
            // GetPlatformUtmSource follows the same order.
            if (PlatformIdentifier.IsMac())
                return "MacOS";

            if (PlatformIdentifier.IsWindows())
                return "Windows";

            return "Linux";
        }

        static string GetPlatformUtmSource()
        {
            if (PlatformIdentifier.IsMac())
                return "mac";

            if (PlatformIdentifier.IsWindows())
                return "win";

            return "linux";
        }

        static bool IsCloudEdition()
        {
            return LicenseFeaturesChecker.IsCloudEdition();
        }

        const string TARGET_URI_DOC_FOR_CLOUD_ED_FORMAT =
            "https://docs.example/installation/server-installation-guide.shtml" +
            "?utm_source={0}&utm_medium=app&utm_campaign=serveradmin#{1}";
    }
}
