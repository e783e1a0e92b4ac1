/*
 * Turns the result objects collected from a submitted configuration form back into a list of
 * ConfigEntry, keeping input order.
 */
using System;
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Config;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public static class ConfigBuilder
    {
        /// <summary>
        /// An input contributes its Value and a combobox its SelectedName, so a combobox stores the
        /// option name rather than its display text. A group recurses into its Items to build a
        /// nested entry. An object of any other type is skipped and yields no entry.
        /// </summary>
        public static List<ConfigEntry> BuildFromUIResult(
            List<object> uiResult)
        {
            List<ConfigEntry> configEntries =
                new List<ConfigEntry>(uiResult.Count);

            foreach (object entry in uiResult)
            {
                if (entry is InputResult)
                {
                    InputResult input = (InputResult)entry;
                    configEntries.Add(new ConfigEntry(input.Name, input.Value));
                    continue;
                }
                else if (entry is ComboboxResult)
                {
                    ComboboxResult combobox = (ComboboxResult)entry;
                    configEntries.Add(new ConfigEntry(combobox.Name, combobox.SelectedName));
                    continue;
                }
                else if (entry is GroupResult)
                {
                    GroupResult group = (GroupResult)entry;
                    configEntries.Add(
                        new ConfigEntry(
                            group.Name,
                            BuildFromUIResult(group.Items)));
                    continue;
                }
            }

            return configEntries;
        }
    }
}
