/*
 * Supplies the configuration helper's console texts in English or Spanish. Name lists the text
 * keys, and a nested Translator holds one dictionary for the current language, built lazily on the
 * first GetString. SetLanguage stores the language and discards the cached Translator, so the next
 * lookup builds the table for the new language. A missing or empty text falls back to the key's
 * own name, and the params overload passes the text through string.Format.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Codice.CM.ConfigureHelper
{
    public static class ConfigureHelperLocalization
    {
        /// <summary>
        /// Each member is a lookup key, and both translation tables register each of them once.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public enum Name
        {
            ConfiguringLanguage,
            ChooseLanguage,
            YesAnswers,
            YesOrNoDefaultYes,
            YesOrNoDefaultNo,
            ConfiguringEdition,
            ChooseEdition,
            ConfiguringWorkingMode,
            ChooseWorkingMode,
            NameWorkingMode,
            NameIdWorkingMode,
            AdWorkingMode,
            LdapWorkingMode,
            UpWorkingMode,
            ConfiguringLdap,
            ConfiguringUp,
            ConfiguringLicenseToken,
            LicenseToken,
            UpUserName,
            UpPassword,
            LdapServer,
            LdapPort,
            LdapDomain,
            LdapUser,
            LdapPassword,
            MsgError,
            AvailableLdapTypes,
            ChooseType,
            InvalidOption,
            InvalidValue,
            InvalidParameter,
            InvalidLanguage,
            InvalidWorkingModeConf,
            InvalidLdapType,
            ParameterNotPresent,
            NoPortInRemotingFile,
            InvalidPortNumber
        };

        /// <summary>
        /// Cached holder of the current language's table. Its private constructor picks the table
        /// from mLanguage at the moment it is built.
        /// </summary>
        class Translator
        {
            /// <summary>
            /// Filled once by the constructor and not changed afterwards.
            /// </summary>
            Dictionary<Name, string> mTranslations = null;

            /// <summary>
            /// Null until the first Get, and again after Reset.
            /// </summary>
            static Translator mTranslator;

            internal static Translator Get()
            {
                // Because the instance is built lazily, it reads mLanguage as it is at first use,
                // not when the class loads.
                if (mTranslator == null)
                    mTranslator = new Translator();

                return mTranslator;
            }

            internal static void Reset()
            {
                mTranslator = null;
            }

            internal string Translate(Name name)
            {
                string result = null;

                // A key absent from the table yields an empty string, which GetString turns into
                // the key name.
                if (!mTranslations.TryGetValue(name, out result))
                    return string.Empty;

                return result;
            }

            Translator()
            {
                // Matching is exact, so only "en" and "es" choose a table; "EN", "es-ES" and null
                // all fall to default and get English.
                switch(mLanguage)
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

            static Dictionary<Name, string> GetEnglishTranslations()
            {
                // Dictionary.Add throws on a repeated key, so each key can appear only once per
                // table.
                Dictionary<Name, string> result = new Dictionary<Name, string>();
                result.Add(Name.ConfiguringLanguage,
                    "Configuring language. These are the available languages");
                result.Add(Name.ChooseLanguage, "Choose a language (type a number)");
                // Stored lowercase and "|"-separated because UserAnsweredYes lowercases the input
                // and compares each piece exactly.
                result.Add(Name.YesAnswers, "yes|y");
                result.Add(Name.YesOrNoDefaultYes, "[Y/n]");
                result.Add(Name.YesOrNoDefaultNo, "[y/N]");
                result.Add(Name.ConfiguringEdition,
                    "Plastic SCM comes in two editions: Enterprise for big teams who demand high scalability and Team for groups up to 15 developers. You can learn more about editions in plasticscm.com");
                result.Add(Name.ChooseEdition, "Choose the edition you want to install (type a number)");
                result.Add(Name.ConfiguringWorkingMode,
                    "Select the users authentication mode. These are the available modes");
                result.Add(Name.ChooseWorkingMode, "Choose a mode (type a number)");
                result.Add(Name.NameWorkingMode, "Name");
                result.Add(Name.NameIdWorkingMode, "Name + ID");
                result.Add(Name.AdWorkingMode, "Active Directory");
                result.Add(Name.LdapWorkingMode, "LDAP");
                result.Add(Name.UpWorkingMode, "User and password");
                result.Add(Name.ConfiguringLdap, "Configuring LDAP connection...");
                result.Add(Name.ConfiguringUp, "Configure your credentials:");
                result.Add(Name.ConfiguringLicenseToken, "Configure autorenewal for subscription licenses:");
                result.Add(Name.LicenseToken, "License token [Press ENTER to skip]");
                result.Add(Name.UpUserName, "Username");
                result.Add(Name.UpPassword, "Password");
                result.Add(Name.LdapServer, "LDAP server");
                result.Add(Name.LdapPort, "LDAP port [389]");
                result.Add(Name.LdapDomain, "LDAP domain");
                result.Add(Name.LdapUser, "LDAP user");
                result.Add(Name.LdapPassword, "LDAP password");
                result.Add(Name.MsgError, "Error: ");
                result.Add(Name.AvailableLdapTypes, "Available type of LDAP servers");
                result.Add(Name.ChooseType, "Type of server (type a number)");
                result.Add(Name.InvalidOption, "Invalid option. ");
                result.Add(Name.InvalidValue, "Invalid value. ");
                result.Add(Name.InvalidParameter, "Invalid parameter: {0}");
                result.Add(Name.InvalidLanguage, "Invalid language: {0}");
                result.Add(Name.InvalidWorkingModeConf, "Invalid working mode: {0}");
                result.Add(Name.InvalidLdapType, "Invalid LDAP server type: {0}");
                result.Add(Name.ParameterNotPresent, "Parameter {0} is not present or is not valid");
                result.Add(Name.NoPortInRemotingFile, "There is no port specified in the remoting configuration file");
                result.Add(Name.InvalidPortNumber, "Invalid port number: {0}");

                return result;
            }

            static Dictionary<Name, string> GetSpanishTranslations()
            {
                Dictionary<Name, string> result = new Dictionary<Name, string>();
                result.Add(Name.ConfiguringLanguage,
                    "Configurando el idioma. Éstos son los idiomas disponibles");
                result.Add(Name.ChooseLanguage, "Seleccione un idioma (teclee un número)");
                // The Spanish yes words are unaccented, so an answer of "sí" does not equal "si"
                // and counts as no.
                result.Add(Name.YesAnswers, "si|s");
                result.Add(Name.YesOrNoDefaultYes, "[S/n]");
                result.Add(Name.YesOrNoDefaultNo, "[s/N]");
                result.Add(Name.ConfiguringEdition,
                    "Plastic SCM tiene dos ediciones: Enterprise para equipos grandes que necesitan escalabilidad, y Team para grupos de hasta 15 desarrolladores. Puede obtener más información acerca de las ediciones en plasticscm.com");
                result.Add(Name.ChooseEdition, "Seleccione la edición a instalar (type a number)");
                result.Add(Name.ConfiguringWorkingMode,
                    "Configurando el modo de seguridad/usuarios. Éstos son los modos disponibles");
                result.Add(Name.ChooseWorkingMode, "Seleccione un modo (teclee un número)");
                result.Add(Name.NameWorkingMode, "Nombre");
                result.Add(Name.NameIdWorkingMode, "Nombre + ID");
                result.Add(Name.AdWorkingMode, "Active Directory");
                result.Add(Name.LdapWorkingMode, "LDAP");
                result.Add(Name.UpWorkingMode, "Usuario y contraseña");
                result.Add(Name.ConfiguringLdap, "Configurando la conexión con LDAP ...");
                result.Add(Name.ConfiguringUp, "Configure sus credenciales:");
                result.Add(Name.ConfiguringLicenseToken, "Configurando autorenovación para licencias de suscripción");
                result.Add(Name.LicenseToken, "Token de licencia [Pulse ENTER para omitir]");
                result.Add(Name.UpUserName, "Usuario");
                result.Add(Name.UpPassword, "Constraseña");
                result.Add(Name.LdapServer, "Servidor LDAP");
                result.Add(Name.LdapPort, "Puerto LDAP [389]");
                result.Add(Name.LdapDomain, "Dominio LDAP");
                result.Add(Name.LdapUser, "Nombre de usuario LDAP");
                result.Add(Name.LdapPassword, "Contraseña LDAP");
                result.Add(Name.MsgError, "Error: ");
                result.Add(Name.AvailableLdapTypes, "Tipos de servidor LDAP disponibles");
                result.Add(Name.ChooseType, "Seleccione su tipo de servidor (teclee un número)");
                result.Add(Name.InvalidOption, "Opción no válida. ");
                result.Add(Name.InvalidValue, "Valor no válido. ");
                result.Add(Name.InvalidParameter, "Parámetro no válido: {0}");
                result.Add(Name.InvalidLanguage, "Idioma no válido: {0}");
                result.Add(Name.InvalidWorkingModeConf, "Modo de seguridad/usuarios no válido: {0}");
                result.Add(Name.InvalidLdapType, "Tipo de servidor LDAP no válido: {0}");
                result.Add(Name.ParameterNotPresent, "El parámetro {0} no se ha especificado o no es válido");
                result.Add(Name.NoPortInRemotingFile, "No hay ningún puerto especificado en el fichero de configuración de remoting");
                result.Add(Name.InvalidPortNumber, "Número de puerto no válido: {0}");

                return result;
            }
        }

        public static void SetLanguage(string language)
        {
            // Reset below is what makes this take effect; without it the previously built table
            // would stay cached.
            mLanguage = language;

            Translator.Reset();
        }

        public static string GetString(Name name, params object[] args)
        {
            // Arguments fill the {0} placeholders. For example, InvalidPortNumber with "70000"
            // gives "Invalid port number: 70000" in English. When the fallback key name is
            // returned it has no placeholders, so the arguments are dropped.
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            // An empty or missing translation returns the key name, for example "ChooseType", so a
            // lookup never yields an empty string.
            string translation = Translator.Get().Translate(name);
            if (!string.IsNullOrEmpty(translation))
                return translation;

            return name.ToString();
        }

        /// <summary>
        /// Null until SetLanguage is called; null selects English through the default case.
        /// </summary>
        static string mLanguage;
    }
}
