/*
 * Turns template entries into form element descriptions: inputs, comboboxes and groups, each with
 * display texts and a label size. A caller classifies an entry with the Is...Type predicates and
 * then calls the matching Build method. It passes the whole sibling list and the entry's index so
 * that the label size can be computed. The nested CalculateSizeBasedOnSimilarNeighbors class gives
 * every entry of the same kind in one sibling list the same size, so their labels line up. Groups
 * always get size None.
 */
using System;
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public static class ConfigUIBuilder
    {
        const string TYPE_INT = "int";
        const string TYPE_STRING = "string";
        const string TYPE_EMAIL = "email";
        const string TYPE_PASSWORD = "password";
        const string TYPE_BOOL = "bool";
        const string TYPE_GROUP = "group";

        /// <summary>
        /// Maps the template Type to an input type and delegates to the other overload; a type
        /// outside the five input types makes InputTypeFromProfile throw.
        /// </summary>
        public static Input BuildInput(
            TemplateEntry templateEntry,
            string value,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            return BuildInput(
                templateEntry,
                value,
                templateEntries,
                currentIndex,
                InputTypeFromProfile(templateEntry.Type));
        }

        /// <summary>
        /// For callers that choose the input type themselves; the entry's Type string is not
        /// consulted here.
        /// </summary>
        public static Input BuildInput(
            TemplateEntry templateEntry,
            string value,
            List<TemplateEntry> templateEntries,
            int currentIndex,
            Input.Type inputType)
        {
            Texts.Size sizeBasedOnSimilarNeighbors =
                CalculateSizeBasedOnSimilarNeighbors.Calculate(templateEntries, currentIndex);

            return new Input(
                templateEntry.Name,
                new Texts(
                    templateEntry.DisplayName,
                    templateEntry.Description,
                    sizeBasedOnSimilarNeighbors),
                inputType,
                value);
        }

        /// <summary>
        /// Options come from the entry's Items, with display names as the shown texts and names as
        /// the stored values. Items must not be null.
        /// </summary>
        public static Combobox BuildCombobox(
            TemplateEntry templateEntry,
            string value,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            return BuildCombobox(
                templateEntry,
                value,
                GetComboboxValues(templateEntry.Items),
                GetComboboxValueNames(templateEntry.Items),
                templateEntries,
                currentIndex);
        }

        /// <summary>
        /// The selected index is found by matching value against valueNames, the stored names, not
        /// against the shown texts.
        /// </summary>
        public static Combobox BuildCombobox(
            TemplateEntry templateEntry,
            string value,
            string[] values,
            string[] valueNames,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            Texts.Size sizeBasedOnSimilarNeighbors =
                CalculateSizeBasedOnSimilarNeighbors.Calculate(templateEntries, currentIndex);

            return new Combobox(
                templateEntry.Name,
                new Texts(
                    templateEntry.DisplayName,
                    templateEntry.Description,
                    sizeBasedOnSimilarNeighbors),
                values,
                valueNames,
                GetComboboxIndex(valueNames, value));
        }

        /// <summary>
        /// uiElements must already be built by the caller. The label size is fixed at None, which
        /// matches what the size calculation returns for groups.
        /// </summary>
        public static Group BuildGroup(
            TemplateEntry templateEntry,
            List<object> uiElements)
        {
            return new Group(
                templateEntry.Name,
                new Texts(
                    templateEntry.DisplayName,
                    templateEntry.Description,
                    Texts.Size.None),
                uiElements);
        }

        /// <summary>
        /// Searches one nesting level only and returns the first entry with this name; a null list
        /// or no match gives null.
        /// </summary>
        public static ConfigEntry GetConfigEntry(
            string name,
            List<ConfigEntry> entries)
        {
            if (entries == null)
                return null;

            foreach (ConfigEntry entry in entries)
            {
                if (entry.Name == name)
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// An entry with Items is never an input whatever its type, so a string entry with Items
        /// becomes a combobox instead.
        /// </summary>
        public static bool IsInputType(TemplateEntry templateEntry)
        {
            if (templateEntry.Items != null)
            {
                return false;
            }

            return templateEntry.Type == TYPE_INT ||
                templateEntry.Type == TYPE_STRING ||
                templateEntry.Type == TYPE_EMAIL ||
                templateEntry.Type == TYPE_PASSWORD ||
                templateEntry.Type == TYPE_BOOL;
        }

        public static bool IsComboboxType(TemplateEntry templateEntry)
        {
            if (templateEntry.Items == null)
            {
                return false;
            }

            return templateEntry.Type == TYPE_STRING;
        }

        /// <summary>
        /// Checks only the type; Items is not consulted.
        /// </summary>
        public static bool IsGroupType(TemplateEntry templateEntry)
        {
            return templateEntry.Type == TYPE_GROUP;
        }

        /// <summary>
        /// Falls back to index 0, the first option, when the value is null or not among the names.
        /// Example: with names ['', a, b], value b gives 2 and value c gives 0.
        /// </summary>
        static int GetComboboxIndex(string[] valueName, string entryValue)
        {
            for (int i = 0; i < valueName.Length; i++)
            {
                if (valueName[i] == entryValue)
                    return i;
            }

            return 0;
        }

        static string[] GetComboboxValues(List<TemplateEntry> entries)
        {
            string[] values = new string[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                values[i] = entries[i].DisplayName;
            }
            return values;
        }

        static string[] GetComboboxValueNames(List<TemplateEntry> entries)
        {
            string[] values = new string[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                values[i] = entries[i].Name;
            }
            return values;
        }

        /// <summary>
        /// Throws for any type string other than the five input types, including group.
        /// </summary>
        static Input.Type InputTypeFromProfile(string type)
        {
            switch (type)
            {
                case TYPE_BOOL:
                    return Input.Type.Bool;
                case TYPE_INT:
                    return Input.Type.Int;
                case TYPE_STRING:
                    return Input.Type.String;
                case TYPE_EMAIL:
                    return Input.Type.Email;
                case TYPE_PASSWORD:
                    return Input.Type.Password;
            }
            throw new Exception("Not supported type for input: " + type);
        }

        /// <summary>
        /// Thresholds on the longest label length: below 10 is Small, 10 to 44 is Medium, and 45 or
        /// more is Big.
        /// </summary>
        static Texts.Size GetTextSize(int length)
        {
            const int SMALL_TEXTS_LENGTH = 10;
            const int MEDIUM_TEXTS_LENGTH = 45;

            if (length < SMALL_TEXTS_LENGTH)
            {
                return Texts.Size.Small;
            }

            if (length < MEDIUM_TEXTS_LENGTH)
            {
                return Texts.Size.Medium;
            }

            return Texts.Size.Big;
        }

        /// <summary>
        /// Sizes a label by the longest display name among entries of the same grouping kind in the
        /// same list.
        /// </summary>
        public static class CalculateSizeBasedOnSimilarNeighbors
        {
            enum GroupingType
            {
                Text,
                Bool,
                Group,
                Combobox
            }

            /// <summary>
            /// Scans forward from currentIndex to the end and then backward to the start, so every
            /// entry is visited once and the result does not depend on position. Example: two bool
            /// entries with labels of 7 and 27 characters both get 27, so both are Medium.
            /// currentIndex must be a valid index.
            /// </summary>
            public static Texts.Size Calculate(
                List<TemplateEntry> templateEntries,
                int currentIndex)
            {
                GroupingType groupingType = GetGroupingType(templateEntries[currentIndex]);

                if (groupingType == GroupingType.Group)
                {
                    return Texts.Size.None;
                }

                int maxLength = 0;

                for (int i = currentIndex; i < templateEntries.Count; i++)
                {
                    maxLength = GetMaxLengthOfSameType(
                        templateEntries[i],
                        groupingType,
                        maxLength);
                }

                for (int i = currentIndex - 1; i >= 0; i--)
                {
                    maxLength = GetMaxLengthOfSameType(
                        templateEntries[i],
                        groupingType,
                        maxLength);
                }

                return GetTextSize(maxLength);
            }

            /// <summary>
            /// Returns the larger of maxLength and this entry's label length. Entries of another
            /// kind and null or empty names are ignored. If no entry counts, the maximum stays 0
            /// and the size is Small.
            /// </summary>
            static int GetMaxLengthOfSameType(
                TemplateEntry configEntry,
                GroupingType targetType,
                int maxLength)
            {
                GroupingType configEntryType = GetGroupingType(configEntry);

                if (configEntryType != targetType)
                {
                    return maxLength;
                }

                var currentDisplayName = configEntry.DisplayName;

                if (string.IsNullOrEmpty(currentDisplayName))
                {
                    return maxLength;
                }

                if (currentDisplayName.Length <= maxLength)
                {
                    return maxLength;
                }

                return currentDisplayName.Length;
            }

            /// <summary>
            /// Any non-group entry with Items counts as a combobox first. A type missing from the
            /// switch, such as a custom type without Items, counts as Text.
            /// </summary>
            static GroupingType GetGroupingType(TemplateEntry configEntry)
            {
                if (configEntry.Type != TYPE_GROUP && configEntry.Items != null)
                {
                    return GroupingType.Combobox;
                }

                switch (configEntry.Type)
                {
                    case TYPE_INT:
                    case TYPE_STRING:
                    case TYPE_EMAIL:
                    case TYPE_PASSWORD:
                        return GroupingType.Text;
                    case TYPE_BOOL:
                        return GroupingType.Bool;
                    case TYPE_GROUP:
                        return GroupingType.Group;
                }

                return GroupingType.Text;
            }
        }
    }
}
