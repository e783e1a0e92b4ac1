/*
 * Collects the names of the plugs chosen in a mergebot's configuration fields. It walks the field
 * tree, descending into groups and reading the selected entry of each plug selector.
 */
using System.Collections.Generic;
using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class MergebotConfigModelFinder
    {
        internal static List<string> FindConfiguredPlugs(List<object> configurationFields)
        {
            List<string> result = new List<string>();

            // An explicit stack walks nested groups without recursion. The Stack constructor
            // pushes in list order, so fields are visited last-first and the result is not in
            // display order.
            Stack<object> configurationFieldsStack = new Stack<object>(configurationFields);
            while (configurationFieldsStack.Count > 0)
            {
                object configurationField = configurationFieldsStack.Pop();

                if (configurationField is PlugSelector)
                {
                    string selectedPlugName = GetSelectedPlugName(((PlugSelector)configurationField));
                    // Selectors with no plug chosen are skipped, so the list holds only actual
                    // plug choices.
                    if (!string.IsNullOrEmpty(selectedPlugName))
                        result.Add(selectedPlugName);
                    continue;
                }

                if (configurationField is Group)
                {
                    foreach (object item in ((Group)configurationField).UIElements)
                    {
                        configurationFieldsStack.Push(item);
                    } 
                }
            }

            return result;
        }
                      
        static string GetSelectedPlugName(PlugSelector plugSelector)
        {
            Combobox comboBox = plugSelector.Combobox;
            // Maps the combobox's selected position to its value name.
            return comboBox.ValueNames[comboBox.SelectedIndex];
        }
    }
}
