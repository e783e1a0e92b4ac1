/*
 * Runs the server configuration command. It checks that the server and network config files can be
 * written, initializes configuration and localization, then prints help, prompts interactively, or
 * reads settings from command-line arguments. The collected ConfigurationInfo is then saved,
 * together with a trial license file when no license exists. Problems detected before saving
 * return -1, while an exception caught in Configure is printed and still returns 0.
 */
using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.Utils;

namespace Codice.Server.ConfigureServer
{
    public static class ConfigureLoader
    {
        /// <summary>
        /// Returns -1 when a config file cannot be written, configuration cannot be initialized or
        /// the collected settings come back null; help and completed saves return 0.
        /// </summary>
        public static int Configure(string[] args)
        {
            try
            {
                if (!CanWriteConfiguration())
                    return -1;

                if (!InitConfigFiles())
                    return -1;

                InitLocalization();

                if (ConfigureHelper.IsHelpArgument(args))
                {
                    ShowHelp();
                    return 0;
                }

                // A missing or unreadable current configuration (CmException) gives fresh
                // defaults, so both paths below edit a non-null object.
                ServerConfigData serverConfigData = GetCurrentServerConfigData();
                if (serverConfigData == null)
                    serverConfigData = new ServerConfigData();

                // Example: with two arguments the interactive path runs; with three or more,
                // GetConfigFromCla parses them and applies its own count check.
                ConfigurationInfo configuration = args.Length < 3 ?
                    GetInteractiveConfiguration(args, serverConfigData) :
                    GetConfigFromCla(args, serverConfigData);

                if (configuration == null)
                    return -1;

                SaveServerConfiguration(configuration);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(
                    ConfigureServerLocalization.GetString(
                        ConfigureServerLocalization.Name.Error) + ex.Message);
            }

            return 0;
        }

        static bool CanWriteConfiguration()
        {
            if (!CanWriteConfigurationFile(ConfigFiles.DefaultServerConfigFile))
                return false;

            if (!CanWriteConfigurationFile(ConfigFiles.DefaultNetworkConfigFile))
                return false;

            return true;
        }

        /// <summary>
        /// OpenOrCreate with write access creates the file when absent and proves it is writable.
        /// The stream is closed at once, and any failure is printed and returns false.
        /// </summary>
        static bool CanWriteConfigurationFile(string configFile)
        {
            try
            {
                System.IO.File.Open(configFile, System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.Write).Close();
                return true;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(
                    ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.Error) + ex.Message);

                return false;
            }
        }

        static ServerConfigData GetCurrentServerConfigData()
        {
            try
            {
                ServerConf serverConfig = ServerConf.Get();
                return serverConfig.GetServerConfigData();
            }
            catch(CmException)
            {
                return null;
            }
        }

        /// <summary>
        /// An edition is asked for only when no license file exists, which also marks it to be
        /// written on save. GetConfiguration fills Port, SslPort and the auth-mode-changed flag
        /// through ref parameters.
        /// </summary>
        static ConfigurationInfo GetInteractiveConfiguration(
            string[] args,
            ServerConfigData serverConfigData)
        {
            ConfigurationInfo configuration = new ConfigurationInfo();

            if (ConfigureHelper.IsInstallerTestModeArgumentPresent(args))
                ConfigureHelper.SetInstallTestMode();

            bool bIsAuthModeChanged = false;
            LicenseData licenseData = LicenseHelper.GetLicenseFromFile();

            configuration.bMustConfigureEdition = licenseData == null;
            configuration.LicenseEdition = (Edition)(licenseData == null ? 
                (int)InteractiveConfiguration.GetLicenseEdition() : 
                licenseData.Edition);

            configuration.ServerConfig = InteractiveConfiguration.GetConfiguration(
                serverConfigData, ref configuration.Port, ref configuration.SslPort,
                ref bIsAuthModeChanged, configuration.LicenseEdition);

            bool isWindows = System.Environment.OSVersion.Platform == System.PlatformID.Win32Windows ||
                             System.Environment.OSVersion.Platform == System.PlatformID.Win32NT;

            ConfigureHelper.WriteSeparator();

            string strToken = ConfigureHelper.GetLicenseToken();
            if (strToken != null)
            {
                ProcessLicenseToken(strToken);
            }

            // In UP working mode an empty users file only prints a warning; configuration still
            // completes.
            if (configuration.ServerConfig.WorkingMode == SEIDWorkingMode.UPWorkingMode.ToString() &&
                ManageUser.UsersAreEmpty(ProviderConfiguration.GetUsersFile()))
            {
                System.Console.WriteLine(
                    ConfigureServerLocalization.GetString(
                        ConfigureServerLocalization.Name.UpWorkingModeEmptyUserList));

                System.Console.WriteLine(System.Environment.NewLine);
            }

            if (bIsAuthModeChanged)
            {
                System.Console.WriteLine(
                    ConfigureServerLocalization.GetString(
                        ConfigureServerLocalization.Name.AuthModeChanged));

                System.Console.WriteLine(
                    ConfigureServerLocalization.GetString(
                        ConfigureServerLocalization.Name.RestartServer));
            }

            string strAlert = ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.ServerConfigurationSuccess);

            // The press-enter prompt is appended to the success message only when its argument is
            // present.
            if (ConfigureHelper.IsShowEnterMessageArgumentPresent(args))
            {
                strAlert += ConfigureServerLocalization
                    .GetString(ConfigureServerLocalization.Name.PressEnterToContinue);
            }

            System.Console.WriteLine(strAlert);

            return configuration;
        }

        /// <summary>
        /// Any exception while reading the existing configuration is ignored, leaving the collected
        /// values untouched. The trial license is written only when no license was configured, and
        /// ServerConfWriter then saves the settings with both ports.
        /// </summary>
        static void SaveServerConfiguration(ConfigurationInfo configuration)
        {
            try
            {
                // If AbortRequestIfSocketCloses isn't set in configuration
                if (string.IsNullOrEmpty(ServerConf.Get().GetAbortRequestIfSocketCloses()))
                    configuration.ServerConfig.AbortRequestIfSocketCloses =
                        PlatformIdentifier.IsWindows() ? "true" : "false";

                // An existing server name is carried over, so saving keeps it instead of the
                // collected value.
                if(ServerConf.Get().IsServerNameSet())
                    configuration.ServerConfig.ServerName = ServerConf.Get().GetServerName();
            }
            catch (System.Exception)
            {
                // Nothing to do, configuration not set
            }

            if (configuration.bMustConfigureEdition)
                WriteLicenseFile(configuration.LicenseEdition);

            ServerConfWriter.SaveConfig(configuration.ServerConfig,
                configuration.Port, configuration.SslPort);
        }

        /// <summary>
        /// The caller skips null; an empty token deletes the stored one and any other value is
        /// written.
        /// </summary>
        static void ProcessLicenseToken(string token)
        {
            if (token == string.Empty)
            {
                LicenseHelper.DeleteLicenseToken();
                return;
            }

            LicenseHelper.WriteLicenseToken(token);
        }

        /// <summary>
        /// Printing the error and returning false makes Configure return -1 before anything is
        /// asked or written.
        /// </summary>
        static bool InitConfigFiles()
        {
            try
            {
                ServerConf.InitializeConfiguration();
                return true;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(
                    ConfigureServerLocalization.GetString(
                        ConfigureServerLocalization.Name.Error) + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If the configured language cannot be read, string.Empty is passed to all three
        /// localization targets, so they are still initialized.
        /// </summary>
        static void InitLocalization()
        {
            string language = null;
            try
            {
                language = ServerConf.Get().GetLanguage();
            }
            catch
            {
                language = string.Empty;
            }
            Localization.Init(language);
            ConfigureHelperLocalization.SetLanguage(language);
            ConfigureServerLocalization.SetLanguage(language);
        }

        /// <summary>
        /// Prints usage, available cultures, the working modes listed for the Enterprise edition,
        /// LDAP parameters, the two server types and an example.
        /// </summary>
        static void ShowHelp()
        {
            System.Console.WriteLine();
            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.Usage));

            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.PortHelp));

            System.Console.WriteLine();
            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.AvailableCultures));

            foreach (string strCulture in Localization.GetAvailableCultures())
            {
                System.Console.WriteLine("      {0} ({1})",
                    Localization.GetCultureId(strCulture),
                    strCulture);
            }

            System.Console.WriteLine();
            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.AvailableWorkingModes));

            foreach (string strWorkingMode in ConfigureHelper.ListWorkingModes(Edition.Enterprise))
            {
                System.Console.WriteLine(string.Format("      {0}", strWorkingMode));
            }

            System.Console.WriteLine();
            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.LdapParameters));

            System.Console.WriteLine();
            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.AvailableServerTypes));

            System.Console.WriteLine("      activedirectory");
            System.Console.WriteLine("      LDAP");

            System.Console.WriteLine();
            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.Example));

            System.Console.WriteLine();
            System.Console.WriteLine(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.HelpExample));
        }

        /// <summary>
        /// Enterprise gets the enterprise trial license data; any other edition gets the team data.
        /// </summary>
        static void WriteLicenseFile(Edition edition)
        {
            byte[] licenseData = 
                (edition == Edition.Enterprise) ?
                BuiltInTrialLicense.GetEnterpriseLicenseData() :
                BuiltInTrialLicense.GetTeamLicenseData();

            LicenseHelper.WriteLicenseFile(licenseData);
        }

        /// <summary>
        /// Parses command-line settings into a ConfigurationInfo, reusing and modifying the passed
        /// serverConfigData. Any exception while parsing prints a generic parameter error and
        /// returns null, which makes Configure return -1.
        /// </summary>
        static ConfigurationInfo GetConfigFromCla(string[] cliArgs,
            ServerConfigData serverConfigData)
        {
            try
            {
                ConfigurationInfo configuration = new ConfigurationInfo();
                ConfigureArgs args = ConfigureArgs.BuildFromCla(cliArgs);

                // The license argument is optional, so its presence shifts the accepted argument
                // counts by one.
                bool bIncludeLicense = args.Get("license") != null;

                if (!AreParamentsNumberValid(bIncludeLicense, args.Count))
                {
                    System.Console.WriteLine(
                        ConfigureServerLocalization.GetString(
                            ConfigureServerLocalization.Name.WrongParameterNumber));

                    return null;
                }

                // Edition is written only when no license is configured; it comes from the license
                // argument or defaults to Enterprise.
                if (!IsLicenseAlreadyConfigured())
                {
                    configuration.bMustConfigureEdition = true;
                    configuration.LicenseEdition = bIncludeLicense ?
                        ConfigureHelper.GetEdition(args.Get("license")) :
                        Edition.Enterprise;
                }

                configuration.Port = args.Get("port");

                // Checks run in order (common parameters, presence of port, then port validity),
                // and the first failure returns null.
                if (!ConfigureHelper.CheckCommonParameters(args, true))
                    return null;

                if (!ConfigureHelper.CheckParameter("port", configuration.Port))
                    return null;

                if (!ConfigureHelper.CheckPort(configuration.Port))
                    return null;

                // SslPort is never set on this path, so SaveConfig receives null for it.
                configuration.ServerConfig = serverConfigData;
                configuration.ServerConfig.Language = args.Get("language");
                configuration.ServerConfig.WorkingMode = ConfigureHelper
                    .GetCleanWorkingMode(args.Get("workingmode"));

                // Security settings are derived after WorkingMode is cleaned, because the cleaned
                // mode is passed in.
                configuration.ServerConfig.SecurityConfig = ConfigureHelper.
                    GetServerSecurityConfigFromParameters(
                        args,
                        configuration.ServerConfig.WorkingMode);

                return configuration;
            }
            catch (System.Exception)
            {
                System.Console.WriteLine(
                    ConfigureServerLocalization.GetString(
                        ConfigureServerLocalization.Name.ErrorReadingParams));

                return null;
            }
        }

        /// <summary>
        /// Auto-renewal counts as configured even without a license file, so no trial license is
        /// written then.
        /// </summary>
        static bool IsLicenseAlreadyConfigured()
        {
            if (LicenseHelper.IsAutoRenewalEnabled())
                return true;

            return LicenseHelper.GetLicenseFromFile() != null;
        }

        /// <summary>
        /// Example: without license, 3 or 9 arguments pass; with license, 4 or 10 do, so 5 is
        /// rejected either way.
        /// </summary>
        static bool AreParamentsNumberValid(
            bool bIncludeLicense, 
            int numParams)
        {
            if (bIncludeLicense)
                return numParams == 4 || numParams == 10;

            return numParams == 3 || numParams == 9;
        }
        
        /// <summary>
        /// Settings gathered by either path and consumed by SaveServerConfiguration; Port and
        /// SslPort are kept as strings.
        /// </summary>
        class ConfigurationInfo
        {
            internal ServerConfigData ServerConfig;
            internal string Port;
            internal string SslPort;
            internal bool bMustConfigureEdition;
            internal Edition LicenseEdition;
        }
    }
}
