/*
 * Looks up message text for the differences code by enum key, in English or Spanish. GetString
 * asks a lazily created Translator for the text and returns the enum member's name when the text
 * is missing or empty. The overload with arguments then passes that text through string.Format.
 * The Translator reads the language from SetLanguage once, when the first lookup creates it, and
 * any code other than "es", including none at all, selects English.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences
{
    public static class DifferencesLocalization
    {
        public enum Name
        {
            Diff,
            BasePosition,
            CompPosition,
            OldData,
            NewData,
            Type,
            NullBaseFile,
            NullCompareFile,
            DiffNotSolutionFound,
            NotValidFileConflictType,
            NullFilePath,
            NullFileHash,
            InvalidDifferenceType,
            TooManyDifferences,
            NotDefinedFSProtection
        }

        /// <summary>
        /// Only affects lookups if it is called before the first GetString, because the translator
        /// built on that call keeps its dictionary.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
        }

        /// <summary>
        /// string.Format throws FormatException when the text refers to more arguments than are
        /// given. The enum-name fallback has no placeholders, so the arguments are not used in that
        /// case.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string translation = Translator.Get().Translate(name);
            return !string.IsNullOrEmpty(translation) ?
                translation : name.ToString();
        }

        /// <summary>
        /// A single shared instance holds one language's dictionary and is reused after the first
        /// Get.
        /// </summary>
        class Translator
        {
            internal static Translator Get()
            {
                if (mTranslator == null)
                    mTranslator = new Translator();

                return mTranslator;
            }

            /// <summary>
            /// The empty string returned here is what makes GetString fall back to the enum name.
            /// </summary>
            internal string Translate(Name name)
            {
                if (!mTranslations.TryGetValue(name, out string result))
                    return string.Empty;

                return result;
            }

            /// <summary>
            /// A null or unknown mLanguage goes to the default branch, so it gets the English
            /// table.
            /// </summary>
            Translator()
            {
                switch (mLanguage)
                {
                    case EN_LANG_CODE:
                        mTranslations = GetEnglishTranslations();
                        return;
                    case ES_LANG_CODE:
                        mTranslations = GetSpanishTranslations();
                        return;
                    default:
                        mTranslations = GetEnglishTranslations();
                        return;
                }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException on a repeated key, so listing a name twice
            /// fails when the translator is built on the first lookup.
            /// </summary>
            static Dictionary<Name, string> GetEnglishTranslations()
            {
                Dictionary<Name, string> result = new Dictionary<Name, string>();

                result.Add(Name.Diff, "Differences:");
                result.Add(Name.BasePosition, "Position on base file: ");
                result.Add(Name.CompPosition, "Position on compared file: ");
                result.Add(Name.OldData, "Old data: ");
                result.Add(Name.NewData, "New data:");
                result.Add(Name.Type, "Type: ");
                result.Add(Name.NullBaseFile, "BaseFile cannot be null.");
                result.Add(Name.NullCompareFile, "CompareFile cannot be null.");
                result.Add(Name.DiffNotSolutionFound, "Solution cannot be found. No differences collection can be calculated.");
                result.Add(Name.NotValidFileConflictType, "Invalid conflict type.");
                result.Add(Name.NullFilePath, "The file path cannot be null.");
                result.Add(Name.NullFileHash, "The file hash cannot be null.");
                result.Add(Name.InvalidDifferenceType, "Param type must be a valid differenceType defined element.");
                result.Add(Name.TooManyDifferences, "The files have too many differences, there aren't enough resources to complete the operation. " +
                                                    "Try to set a different comparison method to reduce the number of differences.");
                result.Add(Name.NotDefinedFSProtection, "NOT_DEFINED");

                return result;
            }

            /// <summary>
            /// A name left out of this table yields its enum name, not the English text.
            /// </summary>
            static Dictionary<Name, string> GetSpanishTranslations()
            {
                Dictionary<Name, string> result = new Dictionary<Name, string>();

                result.Add(Name.Diff, "Diferencia:");
                result.Add(Name.BasePosition, "Posición en el fichero base: ");
                result.Add(Name.CompPosition, "Posición en el fichero comparado: ");
                result.Add(Name.OldData, "Datos antiguos: ");
                result.Add(Name.NewData, "Datos nuevos:");
                result.Add(Name.Type, "Tipo: ");
                result.Add(Name.NullBaseFile, "BaseFile no puede ser nulo.");
                result.Add(Name.NullCompareFile, "CompareFile no puede ser nulo.");
                result.Add(Name.DiffNotSolutionFound, "No hay solución. No se ha podido calcular una colección de diferencias.");
                result.Add(Name.NotValidFileConflictType, "Tipo de conflicto no válido.");
                result.Add(Name.NullFilePath, "La ruta del fichero no puede ser nula.");
                result.Add(Name.NullFileHash, "La hash del fichero no puede ser nula.");
                result.Add(Name.InvalidDifferenceType, "El parámetro 'type' debe ser un elemento de tipo 'differenceType'.");
                result.Add(Name.TooManyDifferences, "Los ficheros tienen demasiadas diferencias, no hay suficientes recursos para completar la operación. " +
                                                    "Pruebe a fijar un método de comparación diferente para reducir el número de diferencias.");
                result.Add(Name.NotDefinedFSProtection, "NO_DEFINIDOS");

                return result;
            }

            const string EN_LANG_CODE = "en";
            const string ES_LANG_CODE = "es";

            Dictionary<Name, string> mTranslations;
            /// <summary>
            /// Created on the first Get and kept from then on, so the dictionary it holds does not
            /// change.
            /// </summary>
            static Translator mTranslator;
        }

        private static string mLanguage;
    }
}
