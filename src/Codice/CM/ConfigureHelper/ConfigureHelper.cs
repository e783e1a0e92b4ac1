/*
 * Runs an interactive console setup and checks the same settings when they are given as
 * command-line parameters. Interactive methods show numbered menus or prompts through
 * GetValidValue and GetValue. They map the chosen text back to enum values and pass credentials to
 * LdapParameters or CryptoServices to build a security config string. The parameter path reads
 * ConfigureArgs, checks it with CheckCommonParameters, and builds the same strings through the
 * Get...FromParameters methods. GetLanguage switches ConfigureHelperLocalization, so prompts shown
 * after it use the chosen language. The static bInstallTestMode flag makes password reads plain
 * console reads and skips the license token prompt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.SEIDInfo;
using Codice.Utils;

namespace Codice.CM.ConfigureHelper
{
    public static class ConfigureHelper
    {
        /// <summary>
        /// Nothing in this class clears the flag, so once it is set it lasts for the rest of the
        /// process.
        /// </summary>
        public static void SetInstallTestMode()
        {
            bInstallTestMode = true;
        }

        /// <summary>
        /// The menu entries are exactly Enum.GetNames of Edition, so any accepted choice parses
        /// back without error.
        /// </summary>
        public static Common.Edition GetEdition()
        {
            string licenseEdition = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringEdition),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseEdition),
                ListEditions());

            return GetEdition(licenseEdition);
        }

        public static Common.Edition GetEdition(string licenseEdition)
        {
            // The parse ignores case, so "enterprise" gives Enterprise. An unknown name or null
            // throws from Enum.Parse and is not caught here.
            return (Common.Edition)Enum.Parse(typeof(Common.Edition), licenseEdition, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLanguage()
        {
            // The menu shows readable culture names, and GetCultureId turns the picked one into
            // the id that both localization layers are switched to.
            string readableLanguage = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringLanguage),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseLanguage),
                GetAvailableCultures());

            string lang = Common.Localization.GetCultureId(readableLanguage);

            Common.Localization.Init(lang);

            // This also discards the cached translator, so every prompt after this call is looked
            // up in the new language.
            ConfigureHelperLocalization.SetLanguage(lang);

            return lang;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetWorkingMode(Common.Edition licenseEdition)
        {
            // Entries come from ListWorkingModes as "EnumName (label)", and the parse below keeps
            // only the text before the first space.
            string readableWorkingMode = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringWorkingMode),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseWorkingMode),
                ListWorkingModes(licenseEdition));

            Common.SEIDWorkingMode mode = GetSeidWorkingModeFromReadableString(readableWorkingMode);

            // The result is the enum name, such as "LDAPWorkingMode", which is what
            // GetSecurityConfig compares against.
            return mode.ToString();
        }

        public static IEnumerable<string> ListEditions()
        {
            return Enum.GetNames(typeof(Common.Edition));
        }

        public static IEnumerable<string> ListWorkingModes(
            Common.Edition licenseEdition)
        {
            // Manual and Tube modes are never offered. AD and LDAP are offered only for
            // Enterprise, so a non-Enterprise edition gets the remaining modes, such as
            // NameWorkingMode and UPWorkingMode.
            List<string> workingModes = new List<string>();

            foreach (Common.SEIDWorkingMode mode in Enum.GetValues(typeof(Common.SEIDWorkingMode)))
            {
                if (mode == Common.SEIDWorkingMode.ManualWorkingMode)
                    continue;

                if (mode == Common.SEIDWorkingMode.ADWorkingMode &&
                    licenseEdition != Common.Edition.Enterprise)
                    continue;

                if (mode == Common.SEIDWorkingMode.LDAPWorkingMode &&
                    licenseEdition != Common.Edition.Enterprise)
                    continue;

                if (mode == Common.SEIDWorkingMode.TubeWorkingMode)
                    continue;

                // Produces text such as "LDAPWorkingMode (LDAP)". The enum name must come first
                // and be followed by a space, because GetSeidWorkingModeFromReadableString cuts
                // the text at the first space.
                workingModes.Add(string.Format(
                    "{0} ({1})", mode, GetReadableSeidWorkingMode(mode)));
            }
            return workingModes;
        }

        /// <summary>
        /// Returns the localized label for a mode. Modes without a case fall to default and get an
        /// empty label, which would show as "Name ()".
        /// </summary>
        public static string GetReadableSeidWorkingMode(Common.SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case Common.SEIDWorkingMode.NameWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.NameWorkingMode);
                case Common.SEIDWorkingMode.NameIDWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.NameIdWorkingMode);
                case Common.SEIDWorkingMode.ADWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.AdWorkingMode);
                case Common.SEIDWorkingMode.LDAPWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.LdapWorkingMode);
                case Common.SEIDWorkingMode.UPWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.UpWorkingMode);
                default:
                    return string.Empty;
            }
        }

        public static Common.SEIDWorkingMode GetSeidWorkingModeFromReadableString(
            string readableString)
        {
            // For example, "NameIDWorkingMode (Name + ID)" is cut at the first space to
            // "NameIDWorkingMode". Text without a space is parsed whole, and a null argument
            // throws here before the try.
            int index = readableString.IndexOf(' ');
            if (index != -1)
                readableString = readableString.Remove(index);

            // This parse is case-sensitive, and any failure falls back to UPWorkingMode instead of
            // throwing.
            try
            {
                return (Common.SEIDWorkingMode)Enum.Parse(
                    typeof(Common.SEIDWorkingMode), readableString);
            }
            catch
            {
                return Common.SEIDWorkingMode.UPWorkingMode;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSecurityConfig(
            string workingMode, bool bClient)
        {
            // LDAP asks for all server fields on the server side and only user and password on the
            // client side. UP asks for credentials only on a client. Every other case returns
            // DEFAULT_SECURITY_CONFIG.
            WriteSeparator();

            // This is an ordinal, case-sensitive comparison, so workingMode must be the exact enum
            // name as returned by GetWorkingMode or GetCleanWorkingMode.
            if (workingMode.Equals(Common.SEIDWorkingMode.LDAPWorkingMode.ToString()))
            {
                Console.WriteLine(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.ConfiguringLdap));

                if (!bClient)
                    return GetServerLdapSecurityConfig();

                return GetClientLdapSecurityConfig();
            }

            if (workingMode.Equals(Common.SEIDWorkingMode.UPWorkingMode.ToString())
                && bClient)
            {
                Console.WriteLine(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.ConfiguringUp));

                return GetClientUserPasswordSecurityConfig();
            }

            return DEFAULT_SECURITY_CONFIG;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLicenseToken()
        {
            // In test mode the method returns null rather than an empty string, without printing
            // anything.
            if (bInstallTestMode)
                return null;

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.ConfiguringLicenseToken));

            // Empty input is allowed, so pressing ENTER yields an empty string. The value is not
            // read as a password, so it echoes.
            return ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.LicenseToken),
                true,
                false);
        }

        public static bool GetYesOrNoAnswer(string headerMessage, bool bYesIsDefaultAnswer)
        {
            // The two markers differ only in which letter is uppercase. The actual decision is
            // made by UserAnsweredYes.
            string defaultAnswer = bYesIsDefaultAnswer ?
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.YesOrNoDefaultYes) :
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.YesOrNoDefaultNo);

            Console.Write("{0} {1}: ", headerMessage, defaultAnswer);

            return UserAnsweredYes(
                Console.ReadLine(), bYesIsDefaultAnswer);
        }

        public static string GetValidValue(
            string headerMessage,
            string message,
            IEnumerable<string> values)
        {
            // Keys are the 1-based option numbers as strings, so with three values the only
            // accepted inputs are exactly "1", "2" and "3". Input such as " 2" or "02" is
            // rejected. Duplicate values still get separate numbers.
            Dictionary<string, string> guiToValue = new Dictionary<string, string>();

            int contValues = 1;

            Console.WriteLine("{0}: ", headerMessage);

            foreach (string value in values)
            {
                Console.WriteLine("{0}. {1}", contValues, value);
                guiToValue.Add(contValues.ToString(), value);
                contValues++;
            }

            Console.Write(message + ": ");

            string finalValue = null;

            // The prompt repeats with the InvalidOption prefix until an exact key is typed. The
            // caller receives the displayed text, not the number.
            while (!guiToValue.TryGetValue(Console.ReadLine(), out finalValue))
            {
                Console.Write(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidOption) +
                    message + ": ");
            }

            return finalValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetValue(
            string message,
            bool allowEmptyValue,
            bool isPassword)
        {
            // An empty answer is returned at once only when allowEmptyValue is true; otherwise the
            // prompt repeats until the input is non-empty. Whitespace counts as a value because
            // IsNullOrEmpty does not trim.
            Console.Write(message + ": ");

            string result = ReadLine(isPassword);

            if (allowEmptyValue && result != null && result == string.Empty)
                return string.Empty;

            while (string.IsNullOrEmpty(result))
            {
                Console.Write(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidValue) +
                    message + ": ");

                result = ReadLine(isPassword);
            }

            return result;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "--help" is recognized but "--HELP" is not.
        /// </summary>
        public static bool IsHelpArgument(string[] args)
        {
            string[] queriedValues = { "--help", "-?", "help", "/?", "-h" };
            return IsArgumentPresent(args, queriedValues);
        }

        public static bool IsInstallerTestModeArgumentPresent(string[] args)
        {
            string[] queriedValues = { "--installtestmode" };
            return IsArgumentPresent(args, queriedValues);
        }

        public static bool IsShowEnterMessageArgumentPresent(string[] args)
        {
            string[] queriedValues = { "--showentermessage" };
            return IsArgumentPresent(args, queriedValues);
        }

        public static void WriteSeparator()
        {
            Console.WriteLine("\n------------\n");
        }

        /// <summary>
        /// Non-LDAP modes get the fixed default. The field values are used as given, so
        /// CheckCommonParameters has to accept them first. The server type is normalized to
        /// "ActiveDirectory" or "LDAP", and the password is ciphered in BuildSecurityConfigString.
        /// </summary>
        public static string GetServerSecurityConfigFromParameters(
            ConfigureArgs args, string workingMode)
        {
            if (!workingMode.Equals(Common.SEIDWorkingMode.LDAPWorkingMode.ToString()))
                return DEFAULT_SECURITY_CONFIG;

            string server = args.Get("LDAPserver");
            string port = args.Get("LDAPport");
            string domain = args.Get("LDAPdomain");
            string user = args.Get("LDAPuser");
            string password = args.Get("LDAPpassword");
            string typeOfServer = GetCleanServerType(args.Get("LDAPservertype"));

            return BuildSecurityConfigString(typeOfServer, server, port,
                user, password, domain);
        }

        /// <summary>
        /// LDAP credentials come from LDAPuser and LDAPpassword, falling back to user and password.
        /// UP builds "user:cipher". Other modes return an empty string, unlike the server path,
        /// which returns the default config.
        /// </summary>
        public static string GetClientSecurityConfigFromParameters(
            ConfigureArgs args, string workingMode)
        {
            if (workingMode == Common.SEIDWorkingMode.LDAPWorkingMode.ToString())
            {
                string user = GetLdapParameter(args, "user");
                string password = GetLdapParameter(args, "password");

                return BuildLDAPSecurityConfigString(user, password);
            }

            if (workingMode == Common.SEIDWorkingMode.UPWorkingMode.ToString())
            {
                return BuildUserPasswordSecurityString(
                    args.Get("user"), args.Get("password"));
            }

            return string.Empty;
        }

        public static string BuildLDAPSecurityConfigString(
            string LDAPuser,
            string LDAPpassword)
        {
            // Unlike BuildSecurityConfigString, this passes the password to LdapParameters without
            // sending it through CryptoServices first.
            LdapParameters parsConfig = LdapParameters.CreateLdapParametersWithClearPassword(
                LDAPuser, LDAPpassword);

            return parsConfig.ToString();
        }

        public static string BuildSecurityConfigString(
            string LDAPServerType,
            string LDAPServer,
            string LDAPPort,
            string LDAPUser,
            string LDAPPassword,
            string LDAPDomain)
        {
            // Only the password is transformed, through CryptoServices.GetCipherPassword; the
            // other fields go into LdapParameters as given.
            LdapParameters parsConfig = new LdapParameters(LDAPServerType, LDAPServer, LDAPPort,
                                         LDAPUser, CryptoServices.GetCipherPassword(LDAPPassword), LDAPDomain);

            return parsConfig.ToString();
        }

        /// <summary>
        /// Checks run in this order: language, working mode, LDAP fields for the given side, and
        /// then UP credentials for clients only. Each failed check prints its own message. For
        /// example, a server with workingmode "upworkingmode" passes without user or password
        /// because it returns at the bServer check.
        /// </summary>
        public static bool CheckCommonParameters(ConfigureArgs args, bool bServer)
        {
            if (!CheckLanguage(args.Get("language")))
                return false;

            string workingMode = GetCleanWorkingMode(args.Get("workingmode"));
            if (workingMode == null)
                return false;

            if (workingMode.Equals(Common.SEIDWorkingMode.LDAPWorkingMode.ToString(),
                StringComparison.InvariantCultureIgnoreCase))
            {
                if (bServer && !CheckLDAPServerParameters(args))
                    return false;

                if (!bServer && !CheckLDAPClientParameters(args))
                    return false;
            }

            if (bServer)
                return true;

            if (workingMode.Equals(Common.SEIDWorkingMode.UPWorkingMode.ToString(),
                StringComparison.InvariantCultureIgnoreCase))
            {
                return CheckUPAuthParameters(args);
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCleanWorkingMode(string workingMode)
        {
            // Normalizes case: "ldapworkingmode" becomes "LDAPWorkingMode". A missing value or a
            // name that does not parse prints a message and returns null.
            if (!CheckParameter("workingmode", workingMode))
                return null;

            try
            {
                return Enum.Parse(typeof(Common.SEIDWorkingMode), workingMode, true).ToString();
            }
            catch
            {
                Console.WriteLine(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidWorkingModeConf, workingMode));
                return null;
            }
        }

        public static bool CheckParameter(string parameterName, string parameter)
        {
            // Null or empty fails and prints ParameterNotPresent with the parameter name. Any
            // other string, including whitespace, passes.
            if (parameter != null && parameter != string.Empty)
                return true;

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.ParameterNotPresent, parameterName));
            return false;
        }

        public static bool CheckPort(string portStr)
        {
            int port;
            // Accepts 0 through 65535 inclusive. For example, "389" passes, while "70000" or "abc"
            // print InvalidPortNumber.
            if (int.TryParse(portStr, out port) && port >= 0 && port <= 65535)
                return true;

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidPortNumber, portStr));
            return false;
        }

        /// <summary>
        /// This is an ordinal, case-sensitive suffix test against the two cloud constants. A host
        /// such as "org@cloud" matches CLOUD_ALIAS, but "org@Cloud" does not, and null or empty
        /// input returns false.
        /// </summary>
        public static bool IsCloudHost(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            return host.EndsWith(CLOUD_ALIAS, StringComparison.Ordinal)
                || host.EndsWith(CLOUD_DOMAIN, StringComparison.Ordinal);
        }

        static IEnumerable<string> GetAvailableCultures()
        {
            return Common.Localization.GetAvailableCultures();
        }

        /// <summary>
        /// Both values are required, and the password is masked unless test mode is on.
        /// </summary>
        static string GetClientLdapSecurityConfig()
        {
            string LDAPuser = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapUser), false, false);
            string LDAPpassword = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapPassword), false, true);

            LdapParameters parsConfig =
                LdapParameters.CreateLdapParametersWithClearPassword(LDAPuser, LDAPpassword);

            return parsConfig.ToString();
        }

        static string GetServerLdapSecurityConfig()
        {
            string LDAPserver = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapServer), false, false);
            // This is the only server field that may be left empty; an empty answer becomes 389,
            // the standard LDAP port.
            string LDAPport = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapPort), true, false);
            if (string.IsNullOrEmpty(LDAPport))
                LDAPport = "389";
            string LDAPdomain = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapDomain), false, false);
            string LDAPuser = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapUser), false, false);
            string LDAPpassword = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.LdapPassword), false, true);

            // These menu strings are the same canonical spellings that GetCleanServerType returns,
            // so both paths build identical configs.
            IEnumerable<string> typesOfServer = new string[]
            {
                "ActiveDirectory",
                "LDAP"
            };
            string LDAPServerType = GetValidValue(
                            ConfigureHelperLocalization.GetString(
                                ConfigureHelperLocalization.Name.AvailableLdapTypes),
                            ConfigureHelperLocalization.GetString(
                                ConfigureHelperLocalization.Name.ChooseType),
                            typesOfServer);

            return BuildSecurityConfigString(LDAPServerType, LDAPserver, LDAPport,
                LDAPuser, LDAPpassword, LDAPdomain);
        }

        /// <summary>
        /// The credentials end up joined as "user:cipher" by BuildUserPasswordSecurityString.
        /// </summary>
        static string GetClientUserPasswordSecurityConfig()
        {
            string user = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.UpUserName), false, false);
            string password = GetValue(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.UpPassword), false, true);
            return BuildUserPasswordSecurityString(user, password);
        }

        static bool UserAnsweredYes(
            string answer, bool bYesIsDefaultAnswer)
        {
            // Empty input, or null at end of input, takes the default answer.
            if (string.IsNullOrEmpty(answer))
                return bYesIsDefaultAnswer;

            string[] yesAnswers = ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.YesAnswers).Split('|');

            // The answer is lowercased and trimmed, then compared exactly with each "|"-separated
            // localized answer. With the English "yes|y", " Y " matches, but "yeah" does not and
            // returns false even when yes is the default.
            string trimAnswer = answer.ToLowerInvariant().Trim();
            foreach (string yesAnswer in yesAnswers)
            {
                if (yesAnswer == trimAnswer)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only the password is ciphered. For example, user "user1" gives "user1:" followed by the
        /// cipher text.
        /// </summary>
        static string BuildUserPasswordSecurityString(string user, string password)
        {
            return string.Format("{0}:{1}",
                user,
                CryptoServices.GetCipherPassword(password));
        }

        /// <summary>
        /// The checks short-circuit, so the password message is printed only when the user check
        /// has passed.
        /// </summary>
        static bool CheckLDAPClientParameters(ConfigureArgs args)
        {
            return CheckParameter("user",
                GetLdapParameter(args, "user")) &&
                   CheckParameter("password",
                GetLdapParameter(args, "password"));
        }

        static bool CheckUPAuthParameters(ConfigureArgs args)
        {
            return CheckParameter("user",
                args.Get("user")) &&
                   CheckParameter("password",
                args.Get("password"));
        }

        /// <summary>
        /// Checks stop at the first failure, so at most one message is printed. The order is server
        /// type, server, port, domain, user, password. The port is checked only for presence, not
        /// range.
        /// </summary>
        static bool CheckLDAPServerParameters(ConfigureArgs args)
        {
            string typeOfServer = GetCleanServerType(args.Get("LDAPservertype"));

            if (typeOfServer == null)
                return false;

            if (!CheckParameter("LDAPserver", args.Get("LDAPserver")))
                return false;

            if (!CheckParameter("LDAPport", args.Get("LDAPport")))
                return false;

            if (!CheckParameter("LDAPdomain", args.Get("LDAPdomain")))
                return false;

            if (!CheckParameter("LDAPuser", args.Get("LDAPuser")))
                return false;

            return (CheckParameter("LDAPpassword", args.Get("LDAPpassword")));
        }

        static string GetLdapParameter(ConfigureArgs args, string parameterName)
        {
            // The "LDAP"-prefixed name wins. The plain name is used only when the prefixed one is
            // null, so an empty "LDAPuser" does not fall back because ?? tests only for null.
            return args.Get("LDAP" + parameterName) ?? args.Get(parameterName);
        }

        static string GetCleanServerType(string typeOfServer)
        {
            if (!CheckParameter("LDAPservertype", typeOfServer))
                return null;

            // Matching ignores case, so "ACTIVEDIRECTORY" becomes "ActiveDirectory". Anything
            // else, such as "AD", prints InvalidLdapType and returns null.
            if (typeOfServer.Equals(
                "activedirectory", StringComparison.InvariantCultureIgnoreCase))
                return "ActiveDirectory";

            if (typeOfServer.Equals(
                "ldap", StringComparison.InvariantCultureIgnoreCase))
                return "LDAP";

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidLdapType, typeOfServer));

            return null;
        }

        static bool CheckLanguage(string language)
        {
            if (!CheckParameter("language", language))
                return false;

            // The language is compared with culture ids, not readable names, after lowercasing
            // both, so "EN" matches an "en" culture.
            foreach (string culture in Common.Localization.GetAvailableCultures())
            {
                string cultureId = Common.Localization.GetCultureId(culture);

                if (cultureId.ToLower().Equals(language.ToLower()))
                    return true;
            }

            Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidLanguage, language));

            return false;
        }

        static bool IsArgumentPresent(string[] realArgs, string[] queriedValues)
        {
            foreach (string arg in realArgs)
            {
                foreach (string queried in queriedValues)
                {
                    // Each argument is compared to each queried value with ordinary string
                    // equality; the first hit returns.
                    if (arg == queried)
                        return true;
                }
            }

            return false;
        }

        static string ReadLine(bool isPassword)
        {
            // Masked reading is used only for passwords outside test mode. In test mode passwords
            // come through Console.ReadLine like any other value.
            if (isPassword && !bInstallTestMode)
                return ConsoleUtils.ReadPassword();

            return Console.ReadLine();
        }

        /// <summary>
        /// Returned unchanged for every mode and side that needs no security input.
        /// </summary>
        const string DEFAULT_SECURITY_CONFIG = "::389:::";

        /// <summary>
        /// Suffixes tested by IsCloudHost.
        /// </summary>
        const string CLOUD_ALIAS = "@cloud";
        const string CLOUD_DOMAIN = "@cloud.plasticscm.com";

        /// <summary>
        /// Read by ReadLine and GetLicenseToken; set only by SetInstallTestMode.
        /// </summary>
        static bool bInstallTestMode = false;
    }
}
