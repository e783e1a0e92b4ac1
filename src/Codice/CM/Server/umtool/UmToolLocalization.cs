/*
 * Looks up user-facing text for the umtool command by enum key, in English or Spanish. SetLanguage
 * stores a language code in a static field and drops the cached Translator, so the next GetString
 * builds a new one whose dictionary matches that code. Any code other than "es" gets English.
 * GetString falls back to the enum member's name when no text is found, and the params overload
 * runs the text through string.Format. All state lives in two static fields.
 */
using System.Reflection;
using System.Collections.Generic;

namespace Codice.CM.Server.umtool
{
    internal static class UmToolLocalization
    {
        [Obfuscation(Exclude = true)]
        public enum Name
        {
            /// <summary>
            /// Member names double as fallback text: GetString returns name.ToString() when no
            /// translation exists, so renaming a member changes what users see in that case.
            /// </summary>
            UnknownCommand,
            LongName,
            PasswordMismatch,
            ShortName,
            ServerRestartRequired,
            NewPassword,
            RepeatNewPassword,
            Username,
            ResetOk,

            /// <summary>
            /// Every member from here up has an entry in both dictionaries; a member added here
            /// without dictionary entries would print its own name.
            /// </summary>
            HelpIntroduction,
            HelpEnd,
            HelpCreateUser,
            HelpCreateGroup,
            HelpDeleteUser,
            HelpRenameUser,
            HelpDeleteGroup,
            HelpRenameGroup,
            HelpAddUserToGroup,
            HelpAddGroupToGroup,
            HelpDeleteUserFromGroup,
            HelpDeleteGroupFromGroup,
            HelpChangeUserPassword,
            HelpListUsers,
            HelpListGroups,
            HelpListGroupMembers,
            HelpHelp,
        }

        public static void SetLanguage(string language)
        {
            // The reset has to follow the assignment, because the cached Translator was built from
            // the previous mLanguage and would keep serving it.
            mLanguage = language;
            Translator.Reset();
        }

        public static string GetString(Name name, params object[] args)
        {
            // For example GetString(Name.UnknownCommand, "foo") in English gives "Unknown command
            // 'foo'"; extra arguments are ignored, and a text containing "{1}" with only one
            // argument throws FormatException.
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            Translator translator = Translator.Get();
            string translated = translator.Translate(name);

            // Translate signals a missing key with an empty string, so an entry whose text is
            // itself empty would also fall back to the member name.
            if (!string.IsNullOrEmpty(translated))
            {
                return translated;
            }

            return name.ToString();
        }

        class Translator
        {
            /// <summary>
            /// Created lazily on the first call after start or after Reset, so the language is read
            /// at that moment rather than when SetLanguage runs.
            /// </summary>
            internal static Translator Get()
            {
                if (mTranslator == null)
                {
                    mTranslator = new Translator();
                }

                return mTranslator;
            }

            internal static void Reset()
            {
                mTranslator = null;
            }

            internal string Translate(Name name)
            {
                string translation;

                // A missing key yields an empty string instead of throwing, which GetString treats
                // as untranslated.
                if (!mTranslations.TryGetValue(name, out translation))
                {
                    return string.Empty;
                }

                return translation;
            }

            Translator()
            {
                // A null mLanguage (SetLanguage never called) or any other code, such as "fr" or
                // "ES", gets English, since the switch compares exactly and case-sensitively.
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
            /// A new dictionary is built on every Translator construction, so each SetLanguage
            /// followed by a GetString rebuilds the whole table.
            /// </summary>
            static Dictionary<Name, string> GetEnglishTranslations()
            {
                // Dictionary.Add throws ArgumentException on a duplicate key, so adding a member
                // twice fails the first time a Translator is built.
                Dictionary<Name, string> translations = new Dictionary<Name, string>();

                // The "{0}" placeholder is filled by the arguments passed to the formatting
                // GetString overload.
                translations.Add(Name.UnknownCommand, "Unknown command '{0}'");
                translations.Add(Name.LongName, "Long name");
                translations.Add(Name.PasswordMismatch, "The specified passwords don't match");
                translations.Add(Name.ShortName, "Short name");
                translations.Add(Name.ServerRestartRequired, "You need to restart the Plastic SCM server to make the change effective, " +
                    "or wait until the user/group information reloads (typically 5 minutes)");

                translations.Add(Name.NewPassword, "New password");
                translations.Add(Name.RepeatNewPassword, "Repeat the new password");
                translations.Add(Name.Username, "Username");

                // Verbatim strings keep their line breaks and leading spaces, so the printed text
                // includes the blank first line and the indentation inside the literal.
                translations.Add(Name.ResetOk, @"
Password was reset successfully </value>
    ");

                translations.Add(Name.HelpIntroduction, @"
These are the available commands. You can either use long commands names or short command names.
        ");

                translations.Add(Name.HelpEnd, @"
        <value>
* Executing a command:
      umtool command_name

* Get the help of a command:
      umtool help command_name
      
* Show this help:
      umtool /? or umtool -help
      
");

                translations.Add(Name.HelpCreateUser,
@"
        <value>Create a new Plastic SCM user.

Usage:

    umtool createuser | cu <usr_name> <pwd>

Examples:

    umtool createuser maria mypwd
");

                translations.Add(Name.HelpCreateGroup,
@"
        <value>Create a new Plastic SCM group.

Usage:

    umtool creategroup |cg <group_name>

Examples:

    umtool creategroup developers
");

                translations.Add(Name.HelpDeleteUser,
@"
        <value>Delete an existing Plastic SCM user.

Usage:

    umtool removeuser | rmu <usr_name>

Examples:

    umtool removeuser maria
");

                translations.Add(Name.HelpRenameUser,
@"
        <value>Rename an existing Plastic SCM user.

Usage:

    umtool renameuser | rnu <old_usr_name> <new_usr_name>

Examples:

    umtool renameuser maria mbc
");

                translations.Add(Name.HelpDeleteGroup,
@"
        <value>Delete an existing Plastic SCM group.

Usage:

    umtool removegroup | rmg <group_name>

Examples:

    umtool removegroup developers
");

                translations.Add(Name.HelpRenameGroup,
@"
        <value>Rename an existing Plastic SCM group.

Usage:

    umtool renamegroup | rng <old_group_name> <new_group_name>

Examples:

    umtool renamegroup developers devs
");

                translations.Add(Name.HelpAddUserToGroup,
@"
        <value>Add an existing user to a group.

Usage:

    umtool addusertogroup | autg <usr_name> <group_name>

Examples:

    umtool addusertogroup maria developers
");

                translations.Add(Name.HelpAddGroupToGroup,
@"
        <value>Add an existing group to another group.

Usage:

    umtool addgrouptogroup | agtg <group_to_add> <group_name>

Examples:

    umtool addgrouptogroup testers developers
");

                translations.Add(Name.HelpDeleteUserFromGroup,
@"
        <value>Delete a user from a group.

Usage:

    umtool removeuserfromgroup | rmufg <usr_name> <group_name>

Examples:

    umtool removeuserfromgroup maria developers
");

                translations.Add(Name.HelpDeleteGroupFromGroup,
@"Delete a group from another group.

Usage:

    umtool removegroupfromgroup | rmgfg <group_to_delete> <group_name>

Examples:

    umtool removegroupfromgroup testers developers
");

                // Doubled quotes inside a verbatim string produce one quote character, so the
                // output shows "mypass" in quotes.
                translations.Add(Name.HelpChangeUserPassword,
@"Change a user's password.

Usage:

    umtool changeuserpassword | passwd [<usr_name> <new_pwd>
      <repeated_new_pwd>]

Remarks:

    If no arguments are provided, the command runs in interactive mode.

Examples:

    umtool changeuserpassword maria mypass mypass
    (Changes maria's password to ""mypass"".)

    umtool changeuserpassword
    (The system will ask you for the required values.)
                    ");

                translations.Add(Name.HelpListUsers,
@"List the current Plastic SCM users.

Usage:

    umtool listusers | lu
");

                translations.Add(Name.HelpListGroups,
@"List the current Plastic SCM groups.

Usage:

    umtool listgroups | lg
");
    
                translations.Add(Name.HelpListGroupMembers,
@"List the members of a group.

Usage:

    umtool listmembersfromgroup | lmfg <group_name>
");

                translations.Add(Name.HelpHelp,
@"Show help for a command.

Usage:

    umtool help <command_name>");

                return translations;
            }

            static Dictionary<Name, string> GetSpanishTranslations()
            {
                // Mirrors the English keys one for one; a key missing here would show Spanish
                // users the enum member name rather than the English text, since there is no
                // fallback between languages.
                Dictionary<Name, string> translations = new Dictionary<Name, string>();

                // Keeps the same "{0}" placeholder as the English text, so the same format
                // arguments work in either language.
                translations.Add(Name.UnknownCommand, "Comando desconocido '{0}'");
                translations.Add(Name.LongName, "Nombre largo");
                translations.Add(Name.PasswordMismatch, "Las contraseñas especificadas no coinciden");
                translations.Add(Name.ShortName, "Nombre corto");
                translations.Add(Name.ServerRestartRequired, "Necesita reiniciar el servidor de Plastic SCM para hacer el cambio efectivo, " +
                    "o esperar hasta que el servidor recargue la información de usuarios/grupos (típicamente 5 minutos)");

                translations.Add(Name.NewPassword, "Nueva contraseña");
                translations.Add(Name.RepeatNewPassword, "Repita la nueva contraseña");
                translations.Add(Name.Username, "Nombre de usuario");

                translations.Add(Name.ResetOk, @"
La contraseña se reestableció correctamente ");

                translations.Add(Name.HelpIntroduction, @"
Estos son los comandos disponibles. Se puede utilizar el nombre largo o corto 
  indistintamente.
        ");
                
                translations.Add(Name.HelpEnd, @"
* Ejecutar un comando:
      umtool nombre_comando [parámetros]

* Obtener ayuda de un comando:
      umtool help nombre_comando
      
* Mostrar esta ayuda:
      umtool /? o umtool -help
      
");

                translations.Add(Name.HelpCreateUser,
@"Crea un nuevo usuario de Plastic SCM.

Utilización:

    umtool createuser | cu <nombre_usuario> <contraseña>

Ejemplo:

    umtool createuser maria mypwd

");

                translations.Add(Name.HelpCreateGroup,
@"Crea un nuevo grupo de Plastic SCM.

Utilización:

    umtool creategroup | cg <nombre_grupo>

Ejemplos:

    umtool creategroup developers
");

                translations.Add(Name.HelpDeleteUser,
@"Borra un usuario existente en Plastic SCM.

Utilización:

  umtool removeuser | rmu <nombre_usuario>

Ejemplos:

    umtool removeuser maria
");

                translations.Add(Name.HelpRenameUser,
@"Renombra un usuario de Plastic SCM.

Utilización:

  umtool renameuser | rnu <nombre_usuario_antiguo> <nombre_usuario_nuevo>

Ejemplos:

    umtool renameuser maria mbc
");

                translations.Add(Name.HelpDeleteGroup,
@"Borra un grupo existente en Plastic SCM.

Utilización:

  umtool removegroup | rmg <nombre_grupo>

Ejemplos:

    umtool removegroup developers
");

                translations.Add(Name.HelpRenameGroup,
@"Renombra un grupo existente en Plastic SCM.

Utilización:

  umtool renamegroup | rng <nombre_grupo_antiguo> <nombre_grupo_nuevo>

Ejemplos:

    umtool renamegroup developers devs
");

                translations.Add(Name.HelpAddUserToGroup,
@"Incluye a un usuario existente dentro de un grupo.

Utilización:

  umtool addusertogroup | autg <nombre_usuario> <nombre_grupo>

Ejemplos:

    umtool addusertogroup maria developers
");

                translations.Add(Name.HelpAddGroupToGroup,
@"Incluye a un grupo existente dentro de otro grupo.

Utilización:

  umtool addgrouptogroup | agtg <nombre_de_grupo_a_añadir> <nombre_grupo>

Ejemplos:

    umtool addgrouptogroup testers developers
");

                translations.Add(Name.HelpDeleteUserFromGroup,
@"Borra a un usuario de un grupo.

Utilización:

  umtool removeuserfromgroup | rmufg <nombre_usuario> <nombre_grupo>

Ejemplos:

    umtool removeuserfromgroup maria developers
");

                translations.Add(Name.HelpDeleteGroupFromGroup,
@"Borra a un grupo de otro grupo.

Utilización:

  umtool removegroupfromgroup | rmgfg <nombre_grupo_a_borrar> <nombre_grupo> 

Ejemplos:

    umtool removegroupfromgroup testers developers
");

                translations.Add(Name.HelpChangeUserPassword,
@"Cambia la contraseña del usuario especificado.

Utilización:

    umtool changeuserpassword | passwd [<nombre_usuario> 
      <nueva_contraseña> <nueva_contraseña_repetida>]

Notas:

    Si no se proporcionan argumentos, el comando se ejecuta en modo interactivo.

Ejemplos:

    umtool changeuserpassword maria mypass mypass
    (Cambia la contraseña del usuario ""maria"" a ""mypass"".)

    umtool changeuserpassword
    (El sistema preguntará los valores requeridos.)
");

                translations.Add(Name.HelpListUsers,
@"Muestra un listado de los usuarios de Plastic SCM.

Utilización:

    umtool listusers | lu
");

                translations.Add(Name.HelpListGroups,
@"Muestra un listado de los grupos de Plastic SCM.

Utilización:

    umtool listgroups | lg
");
    
                translations.Add(Name.HelpListGroupMembers,
@"Muestra una lista con los miembros del grupo especificado.

Utilización:

  umtool listmembersfromgroup | lmfg <nombre_grupo>
");

                translations.Add(Name.HelpHelp,
@"Muestra la ayuda de un comando dado.

Utilización:

  umtool help <nombre_comando>");

                return translations;
            }

            /// <summary>
            /// Filled once by the constructor and only read afterwards.
            /// </summary>
            Dictionary<Name, string> mTranslations;

            /// <summary>
            /// Cached instance shared by all callers; null until the first Get and again after each
            /// Reset.
            /// </summary>
            static Translator mTranslator;
        }

        /// <summary>
        /// Read only when a Translator is constructed; stays null until SetLanguage is called,
        /// which leads to English.
        /// </summary>
        static string mLanguage;
    }
}
