/*
 * Builds the form description for a whole configuration template. Besides ordinary entries it
 * handles kinds that need outside data: a server field, an API-key selector, issue tracker, CI and
 * notifier plug selectors, and a profile-field chooser. BuildMergebotUI walks the template in
 * order and pairs each entry with the stored entry of the same name. BuildUIEntry then dispatches
 * on the Type string and falls back to ConfigUIBuilder for ordinary inputs, comboboxes and groups.
 * Groups recurse with the stored entry's children, so the output mirrors the template's nesting in
 * a list of mixed types.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Devops;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public static class MergebotConfigUIBuilder
    {
        const string TYPE_PLASTIC_SERVER = "plastic_server";
        const string TYPE_API_KEY = "user_api_key";
        const string TYPE_ISSUES_PLUG_KEY = "issuetracker_plug";
        const string TYPE_CI_PLUG_KEY = "ci_plug";
        const string TYPE_NOTIFIER_PLUG_KEY = "notifier_plug";
        const string TYPE_PROFILE_FIELD_KEY = "profile_field";

        /// <summary>
        /// Produces exactly one element per template entry, in template order; stored entries whose
        /// names are not in the template are ignored. configEntries may be null, as it is for a
        /// group with nothing stored.
        /// </summary>
        public static List<object> BuildMergebotUI(
            List<TemplateEntry> templateEntries,
            List<ConfigEntry> configEntries,
            List<UserApiKey> userApiKeys,
            string[] issuesPlugs,
            string[] ciPlugs,
            string[] notifierPlugs,
            string[] profileFieldNames)
        {
            List<object> result = new List<object>();

            for (int i = 0; i < templateEntries.Count; i++)
            {
                TemplateEntry templateEntry = templateEntries[i];
                ConfigEntry configEntry = ConfigUIBuilder.GetConfigEntry(
                    templateEntry.Name,
                    configEntries);

                object uiEntry = BuildUIEntry(
                    templateEntry,
                    configEntry,
                    userApiKeys,
                    issuesPlugs,
                    ciPlugs,
                    notifierPlugs,
                    profileFieldNames,
                    templateEntries,
                    i);

                result.Add(uiEntry);
            }

            return result;
        }

        /// <summary>
        /// Matches only the three plug kinds; any other PlugType gives false.
        /// </summary>
        public static bool IsEntryOfPlugType(TemplateEntry entry, PlugType plugType)
        {
            if (plugType == PlugType.ContinuousIntegration)
            {
                return entry.Type == TYPE_CI_PLUG_KEY;
            }
            if (plugType == PlugType.Notifier)
            {
                return entry.Type == TYPE_NOTIFIER_PLUG_KEY;
            }
            if (plugType == PlugType.IssueTracker)
            {
                return entry.Type == TYPE_ISSUES_PLUG_KEY;
            }

            return false;
        }

        static object BuildUIEntry(
            TemplateEntry templateEntry,
            ConfigEntry configEntry,
            List<UserApiKey> userApiKeys,
            string[] issuesPlugs,
            string[] ciPlugs,
            string[] notifierPlugs,
            string[] profileFieldNames,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            // A missing stored entry shows as an empty string, which selects the leading None
            // option in plug and profile comboboxes.
            string value = configEntry != null ? configEntry.Value : string.Empty;

            // Special types are matched by exact Type string before the generic checks. None of
            // them is a plain input type, so IsInputType could not catch them anyway.
            if (templateEntry.Type == TYPE_PLASTIC_SERVER)
            {
                return ConfigUIBuilder.BuildInput(
                    templateEntry,
                    value,
                    templateEntries,
                    currentIndex,
                    Input.Type.String);
            }

            if (templateEntry.Type == TYPE_API_KEY)
            {
                return BuildUserApiKey(
                    templateEntry,
                    value,
                    userApiKeys,
                    templateEntries,
                    currentIndex);
            }

            if (templateEntry.Type == TYPE_ISSUES_PLUG_KEY)
            {
                return BuildIssuesPlug(
                    templateEntry,
                    value,
                    issuesPlugs,
                    templateEntries,
                    currentIndex);
            }

            if (templateEntry.Type == TYPE_CI_PLUG_KEY)
            {
                return BuildCIPlug(
                    templateEntry,
                    value,
                    ciPlugs,
                    templateEntries,
                    currentIndex);
            }

            if (templateEntry.Type == TYPE_NOTIFIER_PLUG_KEY)
            {
                return BuildNotifierPlug(
                    templateEntry,
                    value,
                    notifierPlugs,
                    templateEntries,
                    currentIndex);
            }

            if (templateEntry.Type == TYPE_PROFILE_FIELD_KEY)
            {
                return BuildProfileField(
                    templateEntry,
                    value,
                    profileFieldNames,
                    templateEntries,
                    currentIndex);
            }

            if (ConfigUIBuilder.IsInputType(templateEntry))
            {
                return ConfigUIBuilder.BuildInput(
                    templateEntry,
                    value,
                    templateEntries,
                    currentIndex);
            }

            if (ConfigUIBuilder.IsComboboxType(templateEntry))
            {
                return ConfigUIBuilder.BuildCombobox(
                    templateEntry,
                    value,
                    templateEntries,
                    currentIndex);
            }

            if (ConfigUIBuilder.IsGroupType(templateEntry))
            {
                // With nothing stored for the group, null children are passed down and every
                // nested entry gets an empty value.
                List<ConfigEntry> configItems = configEntry == null ?
                    null :
                    configEntry.Items;

                // The nested build sizes labels within the group's own item list, not alongside
                // the outer entries.
                return ConfigUIBuilder.BuildGroup(
                    templateEntry,
                    BuildMergebotUI(
                        templateEntry.Items,
                        configItems,
                        userApiKeys,
                        issuesPlugs,
                        ciPlugs,
                        notifierPlugs,
                        profileFieldNames));
            }

            // Reached for unknown types and for a non-string, non-group type that has Items.
            throw new Exception("Not supported type: " + templateEntry.Type);
        }

        /// <summary>
        /// Each option shows the user and the key together, and the stored value is the key alone.
        /// There is no None option, so when nothing stored matches, the first key is preselected.
        /// With no keys the combobox is empty.
        /// </summary>
        static UserApiKeySelector BuildUserApiKey(
            TemplateEntry templateEntry,
            string value,
            List<UserApiKey> userApiKeys,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            string[] values = GetApiKeyComboboxValues(userApiKeys);
            string[] valueNames = GetApiKeyComboboxValueNames(userApiKeys);

            return new UserApiKeySelector(
                ConfigUIBuilder.BuildCombobox(
                    templateEntry,
                    value,
                    values,
                    valueNames,
                    templateEntries,
                    currentIndex),
                BuildUserApiKeyButton());
        }

        /// <summary>
        /// The plug list is prefixed with a None option whose stored value is the empty string.
        /// Example: plugs [a, b] give texts [None, a, b] and names ['', a, b], and a stored value
        /// of b selects index 2.
        /// </summary>
        static PlugSelector BuildIssuesPlug(
            TemplateEntry templateEntry,
            string value,
            string[] issuesPlugs,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            string[] values = GetComboboxValuesWithNone(issuesPlugs);
            string[] valueNames = GetComboboxValueNamesWithEmptyString(issuesPlugs);

            return new PlugSelector(
                ConfigUIBuilder.BuildCombobox(
                    templateEntry,
                    value,
                    values,
                    valueNames,
                    templateEntries,
                    currentIndex),
                BuildPlugButtons(),
                PlugType.IssueTracker);
        }

        /// <summary>
        /// Same layout as BuildIssuesPlug, tagged ContinuousIntegration.
        /// </summary>
        static PlugSelector BuildCIPlug(
            TemplateEntry templateEntry,
            string value,
            string[] ciPlugs,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            string[] values = GetComboboxValuesWithNone(ciPlugs);
            string[] valueNames = GetComboboxValueNamesWithEmptyString(ciPlugs);

            return new PlugSelector(
                ConfigUIBuilder.BuildCombobox(
                    templateEntry,
                    value,
                    values,
                    valueNames,
                    templateEntries,
                    currentIndex),
                BuildPlugButtons(),
                PlugType.ContinuousIntegration);
        }

        /// <summary>
        /// Same layout as BuildIssuesPlug, tagged Notifier.
        /// </summary>
        static PlugSelector BuildNotifierPlug(
            TemplateEntry templateEntry,
            string value,
            string[] notifierPlugs,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            string[] values = GetComboboxValuesWithNone(notifierPlugs);
            string[] valueNames = GetComboboxValueNamesWithEmptyString(notifierPlugs);

            return new PlugSelector(
                ConfigUIBuilder.BuildCombobox(
                    templateEntry,
                    value,
                    values,
                    valueNames,
                    templateEntries,
                    currentIndex),
                BuildPlugButtons(),
                PlugType.Notifier);
        }

        /// <summary>
        /// A plain combobox with the same None-prefixed options as the plug selectors, but with no
        /// buttons.
        /// </summary>
        static Combobox BuildProfileField(
            TemplateEntry templateEntry,
            string value,
            string[] profileFieldNames,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            string[] values = GetComboboxValuesWithNone(profileFieldNames);
            string[] valueNames = GetComboboxValueNamesWithEmptyString(profileFieldNames);

            return ConfigUIBuilder.BuildCombobox(
                templateEntry,
                value,
                values,
                valueNames,
                templateEntries,
                currentIndex);
        }

        static Button BuildUserApiKeyButton()
        {
            return new Button("Create new", Button.Type.Success);
        }

        /// <summary>
        /// A new list is built on each call, so selectors never share a Buttons list.
        /// </summary>
        static List<Button> BuildPlugButtons()
        {
            List<Button> buttons = new List<Button>();
            buttons.Add(new Button("Add", Button.Type.Success));
            buttons.Add(new Button("Configure", Button.Type.Default));
            return buttons;
        }

        /// <summary>
        /// Example: user u1 with key k1 shows as u1 (k1).
        /// </summary>
        static string[] GetApiKeyComboboxValues(List<UserApiKey> userApiKeys)
        {
            string[] values = new string[userApiKeys.Count];
            for (int i = 0; i < userApiKeys.Count; i++)
            {
                values[i] = string.Format("{0} ({1})",
                    userApiKeys[i].User,
                    userApiKeys[i].Key);
            }
            return values;
        }

        static string[] GetApiKeyComboboxValueNames(List<UserApiKey> userApiKeys)
        {
            string[] values = new string[userApiKeys.Count];
            for (int i = 0; i < userApiKeys.Count; i++)
            {
                values[i] = userApiKeys[i].Key;
            }
            return values;
        }

        /// <summary>
        /// Copies the array into a new list, so the caller's array is not changed; a null array
        /// makes the List constructor throw ArgumentNullException.
        /// </summary>
        static string[] GetComboboxValuesWithNone(string[] values)
        {
            var result = new List<string>(values);
            result.Insert(0, "None");
            return result.ToArray();
        }

        /// <summary>
        /// Keeps index alignment with GetComboboxValuesWithNone, so position 0 stores the empty
        /// string for the None text.
        /// </summary>
        static string[] GetComboboxValueNamesWithEmptyString(string[] values)
        {
            var result = new List<string>(values);
            result.Insert(0, string.Empty);
            return result.ToArray();
        }
    }
}
