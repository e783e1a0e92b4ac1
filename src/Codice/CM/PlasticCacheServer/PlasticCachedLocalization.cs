/*
 * Supplies localized text for the cache server, currently only its usage message, through a lazily
 * built Translator. The Translator's table is chosen by the language stored with SetLanguage.
 * GetString asks the current Translator and falls back to the enum member's name when no text is
 * found. SetLanguage drops the cached Translator, so the next lookup rebuilds it for the new
 * language.
 */
using System.Reflection;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    internal static class PlasticCachedLocalization
    {
        public static void SetLanguage(string language)
        {
            // The reset is needed because a Translator reads mLanguage only when it is
            // constructed.
            mLanguage = language;
            Translator.Reset();
        }

        public static string GetString(Name name, params object[] args)
        {
            // The translated text is used as the format string, so its placeholders must match
            // args.
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// An empty or missing translation falls back to the member name, e.g.
        /// "UsagePlasticCached".
        /// </summary>
        public static string GetString(Name name)
        {
            string res = Translator.Get().Translate(name);
            if (!string.IsNullOrEmpty(res))
                return res;

            return name.ToString();
        }

        [ObfuscationAttribute(Exclude = true)]
        public enum Name
        {
            UsagePlasticCached,
        }

        class Translator
        {
            /// <summary>
            /// Single shared instance, created on the first Get and discarded by Reset.
            /// </summary>
            static Translator mTranslator = null;

            readonly Dictionary<Name, string> mTranslations;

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
            /// Names without an entry return an empty string, which GetString turns into the name
            /// fallback.
            /// </summary>
            internal string Translate(Name name)
            {
                string value;
                if (!mTranslations.TryGetValue(name, out value))
                    return string.Empty;

                return value;
            }

            /// <summary>
            /// Only "en" and "es" have tables; any other language gets English, and so does a null
            /// one when SetLanguage was never called, because a null string matches no case.
            /// </summary>
            Translator()
            {
                switch(mLanguage)
                {
                case "en":
                    mTranslations = GetEnglishTranslations();
                    return;
                case "es":
                    mTranslations = GetSpanishTranslations();
                    return;
                }

                mTranslations = GetEnglishTranslations();
            }

            static Dictionary<Name, string> GetEnglishTranslations()
            {
                var ret = new Dictionary<Name, string>();

////////////////////////////////////////////////////////////////////////////
/// PLEASE!!!!
/// Never change any of the following strings without notifing the GUIs team
////////////////////////////////////////////////////////////////////////////
                ret.Add(Name.UsagePlasticCached,
@"Usage: 

    * Running Server:
    
      Plastic SCM Cache Server can be lauched as a Service, or as a process under shell

        * Running server as a service:
    
            plasticcached serviceOption
    
            serviceOptions:
            --installservice: Installs Plastic as a service on this machine
            --uninstallservice: Uninstalls Plastic as a service on this machine
            --start: Starts Plastic service
            --restart: Restarts Plastic service
            --stop: Stops Plastic service

        * Running server as a process:          
        
            plasticcached --console [options]
            
            Options:
            
            --cachepath=path: Directory to store system cache data
");
///////////////////////////////////////////////////////////////////////////
                return ret;
            }

            /// <summary>
            /// Has the same keys as the English table, so which names resolve does not depend on
            /// the chosen language.
            /// </summary>
            static Dictionary<Name, string> GetSpanishTranslations()
            {
                var ret = new Dictionary<Name, string>();

                ret.Add(Name.UsagePlasticCached,
@"Sintaxis: 

    * Iniciar el Servidor:
    
      El servidor de caché Plastic se puede iniciar como un Servicio, o como un proceso, en una consola

        * Manejo del servidor como un servicio:
    
            loader opciónDeServicio
    
            opcionesDeServicio:
            --installservice: Instala Plastic como un servicio en esta máquina
            --uninstallservice: Desinstala el servicio Plastic
            --start: Inicia el servicio Plastic
            --restart: Reinicia el servicio Plastic
            --stop: Detiene el servicio Plastic

        * Iniciar el servidor como un proceso (en una consola):          
        
            plasticcached --console [opciones]
    
	    Opciones:
            
            --cachepath=ruta: Directorio donde se guardan los datos del sistema
");
                return ret;
            }
        }

        /// <summary>
        /// Read only by the Translator constructor.
        /// </summary>
        static string mLanguage;
    }
}
