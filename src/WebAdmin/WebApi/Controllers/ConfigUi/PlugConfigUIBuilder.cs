/*
 * Pairs each plug template entry with the config entry of the same name and builds one UI element
 * per template entry, keeping template order. Only input-type entries are supported; any other
 * type throws and aborts the whole build.
 */
using System;
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    static class PlugConfigUIBuilder
    {
        internal static List<object> BuildPlugUI(
            List<TemplateEntry> templateEntries,
            List<ConfigEntry> configEntries)
        {
            List<object> result = new List<object>();

            for (int i = 0; i < templateEntries.Count; i++)
            {
                TemplateEntry templateEntry = templateEntries[i];

                ConfigEntry configEntry = ConfigUIBuilder.GetConfigEntry(
                    templateEntry.Name, configEntries);

                object uiEntry = BuildUIEntry(
                    templateEntry, configEntry, templateEntries, i);

                result.Add(uiEntry);
            }

            return result;
        }

        static object BuildUIEntry(
            TemplateEntry templateEntry,
            ConfigEntry configEntry,
            List<TemplateEntry> templateEntries,
            int currentIndex)
        {
            // A template entry with no saved config entry is shown with an empty string, e.g. a
            // setting newly added to the template.
            string value = configEntry != null ? configEntry.Value : string.Empty;

            if (ConfigUIBuilder.IsInputType(templateEntry))
            {
                return ConfigUIBuilder.BuildInput(
                    templateEntry, value, templateEntries, currentIndex);
            }

            throw new Exception("Not supported type: " + templateEntry.Type);
        }
    }
}
