/*
 * Validates a partial configuration update against a template and merges it into the stored
 * configuration. The patch and the template are each flattened into a dictionary keyed by
 * qualified name, built by walking the nested Items lists depth first. Every patch name is checked
 * against the flattened template before anything is merged. The stored configuration is then
 * flattened the same way, and patch values overwrite or extend it. Finally the merged map goes to
 * ConfigBuilder.BuildConfig to produce the nested result. TryMergeConfig is the only entry point;
 * the other methods are its steps.
 */
using System;
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.Config
{
    internal static class ConfigMerger
    {
        /// <summary>
        /// Returns false with a null result for an empty patch or one that fails verification.
        /// Stored entries that are absent from the patch keep their values. Example: stored {a: 1,
        /// b: 2} and patch {b: 3, c: 4} give {a: 1, b: 3, c: 4}.
        /// </summary>
        internal static bool TryMergeConfig(
            List<TemplateEntry> template,
            List<ConfigEntry> storedConfig,
            List<ConfigEntry> configPatch,
            out List<ConfigEntry> resultConfig)
        {
            resultConfig = null;

            if (configPatch.Count == 0)
            {
                return false;
            }

            var configValuesByQualifiedNames = new Dictionary<string, string>();
            FillConfigValuesByQualifiedNames(
                null,
                configPatch,
                configValuesByQualifiedNames);

            var templateEntriesByQualifiedNames = new Dictionary<string, TemplateEntry>();
            FillTemplateEntriesByQualifiedNames(
                null,
                template,
                templateEntriesByQualifiedNames);

            if (!VerifyConfigNames(
                configValuesByQualifiedNames,
                templateEntriesByQualifiedNames))
            {
                return false;
            }

            // With nothing stored, the patch list itself is returned as the result, not a rebuilt
            // copy.
            if (storedConfig.Count == 0)
            {
                resultConfig = configPatch;
                return true;
            }

            var resultValuesByQualifiedNames = new Dictionary<string, string>();
            FillConfigValuesByQualifiedNames(
                null,
                storedConfig,
                resultValuesByQualifiedNames);

            PatchConfig(
                configValuesByQualifiedNames,
                resultValuesByQualifiedNames);

            resultConfig = ConfigBuilder.BuildConfig(resultValuesByQualifiedNames);
            return true;
        }

        /// <summary>
        /// Adds each entry and then its children, so group entries are recorded too, with whatever
        /// Value they carry. Dictionary.Add throws ArgumentException if two entries produce the
        /// same qualified name.
        /// </summary>
        static void FillConfigValuesByQualifiedNames(
            string parentQualifiedName,
            List<ConfigEntry> configEntries,
            Dictionary<string, string> configValuesByQualifiedNames)
        {
            foreach (var configEntry in configEntries)
            {
                string qualifiedName =
                    QualifiedName.GetQualifiedName(parentQualifiedName, configEntry.Name);

                configValuesByQualifiedNames.Add(qualifiedName, configEntry.Value);

                if (configEntry.Items == null)
                {
                    continue;
                }

                FillConfigValuesByQualifiedNames(
                    qualifiedName,
                    configEntry.Items,
                    configValuesByQualifiedNames);
            }
        }

        /// <summary>
        /// Uses the same depth-first walk over the template, so the items of a choice entry are
        /// also indexed as children under the choice's qualified name.
        /// </summary>
        static void FillTemplateEntriesByQualifiedNames(
            string parentQualifiedName,
            List<TemplateEntry> templateEntries,
            Dictionary<string, TemplateEntry> templateEntriesByIds)
        {
            foreach (var templateEntry in templateEntries)
            {
                string qualifiedName =
                    QualifiedName.GetQualifiedName(parentQualifiedName, templateEntry.Name);

                templateEntriesByIds.Add(qualifiedName, templateEntry);

                if (templateEntry.Items == null)
                {
                    continue;
                }

                FillTemplateEntriesByQualifiedNames(
                    qualifiedName,
                    templateEntry.Items,
                    templateEntriesByIds);
            }
        }

        /// <summary>
        /// Writes every patch value into the result map, overwriting a key that is present and
        /// adding one that is not. Keys found only in the result map are left untouched.
        /// </summary>
        static void PatchConfig(
            Dictionary<string, string> patchValuesByQualifiedNames,
            Dictionary<string, string> resultValuesByQualifiedNames)
        {
            foreach (var patchValueByQualifiedName in patchValuesByQualifiedNames)
            {
                if (resultValuesByQualifiedNames.ContainsKey(patchValueByQualifiedName.Key))
                {
                    resultValuesByQualifiedNames[patchValueByQualifiedName.Key]=
                        patchValueByQualifiedName.Value;
                    continue;
                }

                resultValuesByQualifiedNames.Add(
                    patchValueByQualifiedName.Key,
                    patchValueByQualifiedName.Value);
            }
        }

        /// <summary>
        /// A patch name must exist in the template. For a choice entry, the value must also be one
        /// of the template's item names, and a group takes no plain value.
        /// </summary>
        static bool VerifyConfigNames(
            Dictionary<string, string> configValuesByQualifiedNames,
            Dictionary<string, TemplateEntry> templateEntriesByIds)
        {
            // Stops at the first patch key that breaks a rule, so the whole patch is rejected and
            // nothing is partly applied.
            foreach (var configValuesByQualifiedName in configValuesByQualifiedNames)
            {
                TemplateEntry templateEntry;
                if (!templateEntriesByIds.TryGetValue(
                    configValuesByQualifiedName.Key, out templateEntry))
                {
                    return false;
                }

                if (ConfigUIBuilder.IsGroupType(templateEntry) &&
                    configValuesByQualifiedName.Value != null)
                {
                    return false;
                }

                if (IsChoiceTemplateEntry(templateEntry) &&
                    !VerifyChoiceConfigValue(
                        configValuesByQualifiedName.Value,
                        templateEntry))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the value against each item's Name, not its DisplayName, using ordinal
        /// equality. Example: with items named low and high, high is accepted and medium is
        /// rejected.
        /// </summary>
        static bool VerifyChoiceConfigValue(string configValue, TemplateEntry choiceEntry)
        {
            foreach (var choiceEntryItem in choiceEntry.Items)
            {
                if (choiceEntryItem.Name == configValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as ConfigUIBuilder.IsComboboxType: a string entry with items is a choice, and
        /// its items are the allowed values.
        /// </summary>
        static bool IsChoiceTemplateEntry(TemplateEntry templateEntry)
        {
            return templateEntry.Type == "string" && templateEntry.Items != null;
        }
    }
}
