/*
 * Copies posted form values into a tree of configuration UI elements, changing those elements in
 * place. UpdateEntry dispatches on the entry's runtime type, recursing through groups and
 * extending the key prefix at each level. Inputs get their value as a string. Comboboxes,
 * including those inside key and plug selectors, get a selected index. Entries of any other type
 * are left unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Newtonsoft.Json;

using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.DevOps.Controllers.ConfigUI
{
    internal static class ConfigurationUpdater
    {
        internal static void UpdateEntry(
            string prefix,
            object entry,
            IDictionary<string, string> form)
        {
            if (entry is Input)
            {
                UpdateInput(prefix, (Input)entry, form);
                return;
            }

            if (entry is Combobox)
            {
                UpdateCombobox(prefix, (Combobox)entry, form);
                return;
            }

            if (entry is Group)
            {
                Group group = (Group)entry;
                foreach (object child in group.UIElements)
                {
                    // Nesting builds dotted keys. An input "Url" inside group "Build" inside group
                    // "Ci" is read from form key "Ci.Build.Url".
                    UpdateEntry(prefix + group.Name + ".", child, form);
                }
                return;
            }

            if (entry is UserApiKeySelector)
            {
                UpdateCombobox(prefix, ((UserApiKeySelector)entry).Combobox, form);
                return;
            }

            if (entry is PlugSelector)
            {
                UpdateCombobox(prefix, ((PlugSelector)entry).Combobox, form);
                return;
            }
        }

        static void UpdateInput(string prefix, Input input, IDictionary<string, string> form)
        {
            string fullName = prefix + input.Name;
            // For a bool input only the key's presence counts: a present key gives "yes" and an
            // absent one gives "no", whatever value was posted. For other input types a missing
            // key makes the dictionary indexer throw.
            if (input.InputType == Input.Type.Bool)
            {
                input.Value = GetBoolValue(form.ContainsKey(fullName));
                return;
            }

            input.Value = form[fullName];
        }

        static void UpdateCombobox(string prefix, Combobox combobox, IDictionary<string, string> form)
        {
            string comboboxValue;
            // An absent key selects the first option, index 0.
            if (!form.TryGetValue(prefix + combobox.Name, out comboboxValue))
            {
                combobox.SelectedIndex = 0;
                return;
            }

            combobox.SelectedIndex = IndexOf(comboboxValue, combobox.ValueNames);
        }

        static int IndexOf(string val, string[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == val)
                    return i;
            }

            // A posted value that matches no entry in ValueNames, using case-sensitive string
            // equality, leaves SelectedIndex at -1.
            return -1;
        }

        static string GetBoolValue(bool boolValue)
        {
            if (!boolValue)
                return "no";
            return "yes";
        }
    }
}
