/*
 * Runs the console dialogue that collects server settings and returns them in the ServerConfigData
 * passed in. GetConfiguration asks for the language first and applies it so the later prompts use
 * it. It then asks for both ports, then the working mode and its security settings. The ports and
 * the flag for a changed auth mode come back through ref parameters.
 */
using System;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Server;

namespace Codice.Server.ConfigureServer
{
    public class InteractiveConfiguration
    {
        public static Edition GetLicenseEdition()
        {
            return ConfigureHelper.GetEdition();
        }

        public static ServerConfigData GetConfiguration(
            ServerConfigData result,
            ref string port,
            ref string sslPort,
            ref bool bAuthModeChanged,
            Edition licenseEdition)
        {
            Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.ServerConfigurationHeader));

            // The header above is printed before this step, so it uses whatever language is
            // already in effect.
            result.Language = ConfigureHelper.GetLanguage();
            ConfigureServerLocalization.SetLanguage(result.Language);

            ConfigureHelper.WriteSeparator();

            Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.ConfiguringPort));

            port = GetTcpPort();
            sslPort = GetSslPort();

            ConfigureHelper.WriteSeparator();

            string sWorkingMode = ConfigureHelper.GetWorkingMode(licenseEdition);
            // Only a change from an existing mode raises the flag; a first setup with no previous
            // mode does not. The flag is never cleared here.
            if (result.WorkingMode != null && sWorkingMode != result.WorkingMode)
            {
                bAuthModeChanged = true;
            }

            result.WorkingMode = sWorkingMode;

            result.SecurityConfig = ConfigureHelper.GetSecurityConfig(result.WorkingMode, false);

            ConfigureHelper.WriteSeparator();

            return result;
        }

        static string GetTcpPort()
        {
            string sCurrentValue = GetCurrentPortFromConfig();

            string sUserPortValue = ConfigureHelper.GetValue(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.ServerWorkingPort, sCurrentValue),
                true, false);

            // Empty input keeps the current value: pressing Enter at 'Server TCP listening port
            // [8087]' returns '8087'.
            if (sUserPortValue == string.Empty)
                return sCurrentValue;

            return sUserPortValue;
        }

        static string GetSslPort()
        {
            string sCurrentValue = GetCurrentSslPortFromConfig();

            string sUserPortValue = ConfigureHelper.GetValue(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.ServerSslWorkingPort, sCurrentValue),
                true, false);

            if (sUserPortValue == string.Empty)
                return sCurrentValue;

            return sUserPortValue;
        }

        static string GetCurrentPortFromConfig()
        {
            try
            {
                // A configured number of -1, or any failure while reading the configuration, gives
                // the default; a configured 9095 gives '9095'.
                long nPortNumber = ServerConf.Get().Port.Number;

                if (nPortNumber == -1)
                    return DEFAULT_PORT;

                return nPortNumber.ToString();
            }
            catch
            {
                return DEFAULT_PORT;
            }
        }

        static string GetCurrentSslPortFromConfig()
        {
            try
            {
                // Same fallbacks as the TCP port, with 8088 as the default.
                long nPortNumber = ServerConf.Get().SslPort.Number;

                if (nPortNumber == -1)
                    return DEFAULT_SSL_PORT;

                return nPortNumber.ToString();
            }
            catch
            {
                return DEFAULT_SSL_PORT;
            }
        }

        const string DEFAULT_PORT = "8087";
        const string DEFAULT_SSL_PORT = "8088";
    }
}
