/*
 * Supplies the console texts of the server configuration tool in English or Spanish. SetLanguage
 * stores a language code and drops the cached Translator. The next GetString builds a new
 * Translator, whose constructor picks the dictionary from that code. A lookup that finds nothing,
 * or finds an empty text, falls back to the enum member's name. The overload with arguments passes
 * the text through string.Format for prompts that carry a {0} slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Codice.Server.ConfigureServer
{
    internal static class ConfigureServerLocalization
    {
        /// <summary>
        /// Keys for the texts. Each member is added once to each dictionary, and its name is
        /// printed as-is when no text is found.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public enum Name
        {
            AuthModeChanged,
            AvailableCultures,
            AvailableServerTypes,
            AvailableWorkingModes,
            ConfiguringPort,
            Error,
            ErrorReadingParams,
            Example,
            HelpExample,
            LdapParameters,
            PortHelp,
            PressEnterToContinue,
            RestartServer,
            ServerConfigurationHeader,
            ServerConfigurationSuccess,
            ServerWorkingPort,
            ServerSslWorkingPort,
            UpWorkingModeEmptyUserList,
            Usage,
            WrongParameterNumber,
            ConfiguringBackend,
            ConfiguringDatabaseBackend,
            ChooseBackend,
        }

        /// <summary>
        /// Only lookups made after this call see the new language. Any code other than 'es',
        /// including null, ends up in English.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;

            Translator.Reset();
        }

        /// <summary>
        /// string.Format throws FormatException when the arguments do not cover the text's
        /// placeholders. ServerWorkingPort with '8087' gives 'Server TCP listening port [8087]'.
        /// </summary>
        public static string GetString(
            Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Never returns null or empty. When Translate gives empty, the member name, such as
        /// 'ChooseBackend', is returned instead.
        /// </summary>
        public static string GetString(Name name)
        {
            string result = Translator.Get().Translate(name);

            return string.IsNullOrEmpty(result) ? name.ToString() : result;
        }

        /// <summary>
        /// Read only by the Translator constructor. It is null until SetLanguage runs, which leads
        /// to English.
        /// </summary>
        static string mLanguage;

        /// <summary>
        /// Cache holding one language's dictionary, created lazily and kept until Reset clears it.
        /// </summary>
        class Translator
        {
            /// <summary>
            /// Null means the next Get builds a fresh instance from the current mLanguage.
            /// </summary>
            static Translator mTranslator;

            /// <summary>
            /// Filled once in the constructor and only read afterwards.
            /// </summary>
            Dictionary<Name, string> mTranslations;

            /// <summary>
            /// Creates the instance on first use, at start-up or after a Reset.
            /// </summary>
            internal static Translator Get()
            {
                if (mTranslator == null)
                    mTranslator = new Translator();

                return mTranslator;
            }

            internal static void Reset()
            {
                mTranslator = null;
            }

            /// <summary>
            /// Returns empty instead of throwing when the name is absent, and leaves the fallback
            /// to GetString.
            /// </summary>
            internal string Translate(Name name)
            {
                string result;

                if (!mTranslations.TryGetValue(name, out result))
                    return string.Empty;

                return result;
            }

            /// <summary>
            /// A switch on a null string reaches the default case, so an unset language gives
            /// English. Matching is exact, so 'EN' or 'es-ES' also give English.
            /// </summary>
            Translator()
            {
                switch (mLanguage)
                {
                    case "en":
                        mTranslations = GetEnglishTranslations();
                        break;
                    case "es":
                        mTranslations = GetSpanishTranslations();
                        break;
                    default:
                        mTranslations = GetEnglishTranslations();
                        break;
                }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException on a repeated key, so each name can appear
            /// only once in this dictionary.
            /// </summary>
            static Dictionary<Name, string> GetEnglishTranslations()
            {
                Dictionary<Name, string> result = new Dictionary<Name, string>();
                result.Add(
                    Name.AuthModeChanged,
                    "The authentication mode has changed.");
                result.Add(
                    Name.AvailableCultures,
                    "  * Available languages:");
                result.Add(
                    Name.AvailableServerTypes,
                    "  * Available LDAP server types");
                result.Add(
                    Name.AvailableWorkingModes,
                    "  * Available users/security working modes:");
                result.Add(
                    Name.ConfiguringPort,
                    "Select the server port numbers:");
                result.Add(
                    Name.Error,
                    "Error: ");
                result.Add(
                    Name.ErrorReadingParams,
                    "Error reading the parameters; please check the list of parameters provided.");
                result.Add(
                    Name.Example,
                    "  * Example:");
                // Verbatim string, so its line breaks and trailing backslashes print as written
                // and form a sample command that spans several lines.
                result.Add(
                    Name.HelpExample,
                    @"      clconfigureserver
          --language = en \
          --workingmode = LDAPWorkingMode \
          --LDAPserver = 192.168.1.1 \
          --LDAPport = 389 \
          --LDAPdomain = myfactory.com \
          --LDAPuser = jack \
          --LDAPpassword = 01234 \
          --LDAPservertype = activedirectory \
          --port = 8084");
                result.Add(
                    Name.LdapParameters,
                    @"    LDAP parameters (only for LDAPWorkingMode)
      --LDAPserver = server
      --LDAPport = port
      --LDAPdomain = domain
      --LDAPuser = user
      --LDAPpassword = password
      --LDAPservertype = typeofserver");
                result.Add(
                    Name.PortHelp,
                    "          port: Server listening port");
                result.Add(
                    Name.PressEnterToContinue,
                    "Press [Enter] key to continue:");
                result.Add(
                    Name.RestartServer,
                    "To apply these changes it is necessary to restart the Plastic SCM server.");
                result.Add(
                    Name.ServerConfigurationHeader,
                    "####--- Server configuration wizard ---####");
                result.Add(
                    Name.ServerConfigurationSuccess,
                    "The Plastic SCM server has been correctly configured.");
                // The {0} slot receives the current port through GetString(name, args). Called
                // with just the name, the overload that does no formatting is used and '{0}'
                // prints literally.
                result.Add(
                    Name.ServerWorkingPort,
                    "Server TCP listening port [{0}]");
                result.Add(
                    Name.ServerSslWorkingPort,
                    "Server SSL secured port [{0}]");
                result.Add(
                    Name.UpWorkingModeEmptyUserList,
                    "Warning: You have selected UPWorking security mode. There are no users defined on the configuration file (users.conf), so no nobody can access Plastic SCM. Use the umtool utility to create users. Type \"umtool - help\" to learn how to use the tool.");
                result.Add(
                    Name.Usage,
                    "USAGE: clconfigureserver [--language=language --workingmode=mode [LDAPparameters] --port=port]");
                result.Add(
                    Name.WrongParameterNumber,
                    "Wrong parameter number. Run the command with the --help argument to get help.");

                result.Add(
                    Name.ConfiguringBackend,
                    "Do you want to configure a database backend?");

                result.Add(
                    Name.ConfiguringDatabaseBackend,
                    "Select the database backend. These are the available backends");

                result.Add(
                    Name.ChooseBackend,
                    "Choose a backend (type a number)");

                return result;
            }

            /// <summary>
            /// A name missing from this set falls back to the member name, not to the English text.
            /// </summary>
            static Dictionary<Name, string> GetSpanishTranslations()
            {
                Dictionary<Name, string> result = new Dictionary<Name, string>();
                result.Add(
                    Name.AuthModeChanged,
                    "El modo de autenticación ha cambiado.");
                result.Add(
                    Name.AvailableCultures,
                    "  * Idiomas disponibles:");
                result.Add(
                    Name.AvailableServerTypes,
                    "  * Tipos de servidores LDAP disponibles:");
                result.Add(
                    Name.AvailableWorkingModes,
                    "  * Modos de seguridad/usuarios disponibles:");
                result.Add(
                    Name.ConfiguringPort,
                    "Seleccione los puertos del servidor:");
                result.Add(
                    Name.Error,
                    "Error: ");
                result.Add(
                    Name.ErrorReadingParams,
                    "Error al leer los parámetros; por favor, verifique la lista de parámetros indicados.");
                result.Add(
                    Name.Example,
                    "  * Ejemplo:");
                result.Add(
                    Name.HelpExample,
                    @"      clconfigureserver
          --language = es \
          --workingmode = LDAPWorkingMode \
          --LDAPserver = 192.168.1.1 \
          --LDAPport = 389 \
          --LDAPdomain = miempresa.com \
          --LDAPuser = juan \
          --LDAPpassword = 01234 \
          --LDAPservertype = activedirectory \
          --port = 8084");
                result.Add(
                    Name.LdapParameters,
                    @"    Parámetros de conexión a LDAP (solo para el modo LDAPWorkingMode):
      --LDAPserver=servidor
      --LDAPport=puerto
      --LDAPdomain=dominio
      --LDAPuser=usuario
      --LDAPpassword=password
      --LDAPservertype=tipo_de_servidor");
                result.Add(
                    Name.PortHelp,
                    "          port: Puerto de escucha del servidor");
                result.Add(
                    Name.PressEnterToContinue,
                    "Pulse la tecla [Enter] para continuar:");
                result.Add(
                    Name.RestartServer,
                    "Para aplicar estos cambios es necesario reiniciar el servidor de Plastic SCM.");
                result.Add(
                    Name.ServerConfigurationHeader,
                    "####--- Asistente de configuración del servidor ---####");
                result.Add(
                    Name.ServerConfigurationSuccess,
                    "El servidor de Plastic SCM ha sido configurado correctamente.");
                // Keeps the {0} slot, so the same port argument fills it in either language.
                result.Add(
                    Name.ServerWorkingPort,
                    "Puerto TCP del servidor [{0}]");
                result.Add(
                    Name.ServerSslWorkingPort,
                    "Puerto SSL del servidor [{0}]");
                result.Add(
                    Name.UpWorkingModeEmptyUserList,
                    "Atención: Ha seleccionado UPWorkingMode como configuración de seguridad. La lista de usuarios conocidos por Plastic SCM está vacía (users.conf), por lo que nadie podrá acceder al servidor de Plastic SCM. Utilice la herramienta umtool para crear usuarios. Teclee \"umtool - help\" para aprender como utilizar la herramienta.");
                result.Add(
                    Name.Usage,
                    "SINTAXIS: clconfigureserver [--language=idioma --workingmode=modo [LDAPparameters] --port=puerto]");
                result.Add(
                    Name.WrongParameterNumber,
                    "El número de parámetros no es correcto. Ejecute el comando con el argumento --help para obtener ayuda");

                result.Add(
                    Name.ConfiguringBackend,
                    "¿Quiere configurar el backend de base de datos?");

                result.Add(
                    Name.ConfiguringDatabaseBackend,
                    "Configurando el backend de Base de Datos. Estos son los backends disponibles");

                result.Add(
                    Name.ChooseBackend,
                    "Seleccione un backend (teclee un número)");

                return result;
            }
        }
    }
}
