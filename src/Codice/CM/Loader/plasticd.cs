/*
 * Holds the loader's argument wrapper and its localized message table. LoaderArguments adds a
 * smoke-test flag on top of the server argument parsing. LoaderLocalization maps each Name key to
 * text through a lazily built Translator, whose table is chosen from the language set by
 * SetLanguage. Changing the language discards the cached Translator so the next lookup rebuilds
 * it. GetString falls back to the key's enum name when a lookup yields nothing, and its formatting
 * overload fills placeholders from the caller's arguments.
 */
using System.Collections.Generic;

using Codice.CM.Daemon;

namespace Codice.CM.Loader
{
    internal class LoaderArguments : ServerArguments
    {
        internal LoaderArguments(string[] cmdArgs)
            : base(cmdArgs)
        {
        }

        internal bool RunOnSmokeTestMode
        {
            get
            {
                // True when the parsed arguments contain "--testmode", as reported by the base
                // class's Exists.
                return Exists("--testmode");
            }
        }
    }

    internal static class LoaderLocalization
    {
        /// <summary>
        /// Each member name doubles as the text returned when no translation is found, so renaming
        /// a member changes that fallback text.
        /// </summary>
        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        public enum Name
        {
            UsageLoader,
            InvalidPortFormat,
            ShellCouldNotConnect,
            ShellReceivedPartialResponse,
            ShellReceivedNoResponse,
            NoProcessesFound,
            ShellConnecting,
            PleaseEnterAValue,
            InvalidChoice,
            FoundServers,
            PleaseChooseAServer,
            ShellHelp,
            ServerCommands,
            TimeoutWaitingChannelShutdown
        }

        class Translator
        {
            /// <summary>
            /// The single instance is created on first use and reads mLanguage at that moment;
            /// later language changes apply only after Reset.
            /// </summary>
            internal static Translator Get()
            {
                if (mTranslator == null)
                    mTranslator = new Translator();
                return mTranslator;
            }

            internal static void Reset()
            {
                // The next Get builds a new Translator, loading the table for the current
                // language.
                mTranslator = null;
            }

            internal string Translate(Name name)
            {
                string sTranslation;
                // A missing key yields an empty string, which GetString treats as untranslated.
                if (!mTranslations.TryGetValue(name, out sTranslation))
                    return string.Empty;

                return sTranslation;
            }

            Translator()
            {
                // Only "en" and "es" are recognised. Any other value, including null when
                // SetLanguage was never called, selects English.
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

            static Dictionary<Name, string> GetEnglishTranslations()
            {
                // Dictionary.Add throws on a duplicate key, so each Name is added once; both
                // tables cover all fourteen members.
                var translations = new Dictionary<Name, string>();

                translations.Add(Name.UsageLoader,
@"Usage: 

    * Running Server:
    
      Plastic SCM Server can be lauched as a Service, or as a process under shell

        * Running server as a service:
    
            plasticd service_option
    
            serviceOptions:
            --installservice: Installs Plastic as a service on this machine
            --uninstallservice: Uninstalls Plastic as a service on this machine

            --start: Starts Plastic service
            --restart: Restarts Plastic service
            --stop: Stops Plastic service

        * Running server as a process:          
        
            plasticd --console [options]
            
            Options:
            
            --port=port: Working port of the server
            --dbpath=path: Directory to store system databases
            --configfile=file: Server configuration will be loaded from the specified file
            --remotingfile=file: Server remoting configuration will be loaded from the specified file");

                translations.Add(Name.InvalidPortFormat, "Specified port is not valid.");
                // Entries with {0} are meant for the GetString overload that takes arguments; for
                // example, ShellConnecting with "srv" gives "Connecting to srv".
                translations.Add(Name.ShellCouldNotConnect, "Could not connect to {0}");
                translations.Add(Name.ShellReceivedPartialResponse, "Partial response received. Keep waiting? [Y/n]: ");
                translations.Add(Name.ShellReceivedNoResponse, "No response received. Keep waiting? [Y/n]: ");
                translations.Add(Name.NoProcessesFound, "No active servers found. Shell will exit.");
                translations.Add(Name.ShellConnecting, "Connecting to {0}");
                translations.Add(Name.PleaseEnterAValue, "Please enter a value between 1 and {0}: ");
                translations.Add(Name.InvalidChoice, "Invalid choice. Shell will exit.");
                translations.Add(Name.FoundServers, "Found {0} servers running:");
                translations.Add(Name.PleaseChooseAServer, "Please choose a server [1-{0}]: ");
                translations.Add(Name.ShellHelp,
@"Shell commands:
    help        Shows this help
    connect     Connect to an active server
    exit        Exit the shell
");
                translations.Add(Name.ServerCommands, "Server commands:");
                translations.Add(Name.TimeoutWaitingChannelShutdown, "Timeout exceeded waiting for the channel to be shutdown.");
                return translations;
            }

            static Dictionary<Name, string> GetSpanishTranslations()
            {
                var translations = new Dictionary<Name, string>();

                translations.Add(Name.UsageLoader,
@"Sintaxis: 

    * Iniciar el Servidor:
    
      El servidor Plastic se puede iniciar como un Servicio, o como un proceso, en una consola

        * Manejo del servidor como un servicio:

            plasticd opción_de_servicio

            opcionesDeServicio:
            --installservice: Instala Plastic como un servicio en esta máquina
            --uninstallservice: Desinstala el servicio Plastic

            --start: Inicia el servicio Plastic
            --restart: Reinicia el servicio Plastic
            --stop: Detiene el servicio Plastic

        * Iniciar el servidor como un proceso (en una consola):          
        
            plasticd --console [opciones]
    
	    Opciones:
            
            --port=puerto: Puerto de escucha del servidor
            --dbpath=ruta: Directorio donde se guardan las bases de datos del sistema
            --configfile=fichero: La configuración del servidor se cargará desde el fichero especificado
            --remotingfile=fichero: La configuración de remoting del servidor se cargará desde el fichero especificado
");

                translations.Add(Name.InvalidPortFormat, "El puerto especificado no es válido.");
                translations.Add(Name.ShellCouldNotConnect, "No se pudo conectar a {0}");
                translations.Add(Name.ShellReceivedPartialResponse, "El comando no ha terminado. Seguir esperando? [Y/n]: ");
                translations.Add(Name.ShellReceivedNoResponse, "No hay respuesta. Seguir esperando? [Y/n]: ");
                translations.Add(Name.NoProcessesFound, "No hay servidores activos. La shell se cerrará.");
                translations.Add(Name.ShellConnecting, "Conectando a {0}");
                translations.Add(Name.PleaseEnterAValue, "Introduzca un valor entre 1 y {0}: ");
                translations.Add(Name.InvalidChoice, "Comando no válido. La shell se cerrará.");
                translations.Add(Name.FoundServers, "Encontrados {0} servidores:");
                translations.Add(Name.PleaseChooseAServer, "Elija un servidor [1-{0}]: ");
                translations.Add(Name.ShellHelp,
@"Shell commands:
    help        Muestra esta ayuda
    connect     Conectar a un servidor activo
    exit        Salir de esta shell
");
                translations.Add(Name.ServerCommands, "Comandos de servidor:");
                translations.Add(Name.TimeoutWaitingChannelShutdown, "Se agotó el tiempo de espera para el cierre del canal.");
                return translations;
            }

            /// <summary>
            /// Cached instance shared by all lookups; null until the first Get and again after
            /// Reset.
            /// </summary>
            static Translator mTranslator;

            /// <summary>
            /// Filled once in the constructor and only read afterwards.
            /// </summary>
            Dictionary<Name, string> mTranslations;
        }

        public static void SetLanguage(string language)
        {
            // Resetting after storing the language makes the next lookup use it.
            mLanguage = language;
            Translator.Reset();
        }

        public static string GetString(Name name, params object[] args)
        {
            // Formats the looked-up text, or the enum-name fallback, with args. PleaseEnterAValue
            // with 3 gives "Please enter a value between 1 and 3: ".
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// Calls that pass only a Name bind to this overload, so their texts come back without
        /// formatting.
        /// </summary>
        public static string GetString(Name name)
        {
            string sTranslation = Translator.Get().Translate(name);
            if (!string.IsNullOrEmpty(sTranslation))
                return sTranslation;

            // A key with no table entry comes back as its enum name, such as "ServerCommands".
            return name.ToString();
        }

        /// <summary>
        /// Language code read when the Translator is built; null until SetLanguage is called.
        /// </summary>
        static string mLanguage;
    }
}
