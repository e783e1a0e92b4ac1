/*
 * Converts form element descriptions into result objects that carry what was chosen. The type
 * tests let a caller pick the right converter for each object in a mixed list.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public static class ConfigUIResult
    {
        /// <summary>
        /// Casts without checking, so a non-Input argument throws InvalidCastException; the result
        /// takes the Input's current Value.
        /// </summary>
        public static InputResult BuildInputResult(object uiTemplateEntry)
        {
            Input input = (Input)uiTemplateEntry;

            InputResult result = new InputResult(input.Name, input.InputType);
            result.SetResult(input.Value);

            return result;
        }

        /// <summary>
        /// Texts and names are passed in crossed order to fit the parameters of ComboboxResult. An
        /// out-of-range SelectedIndex, including 0 on an empty option list, leaves SelectedName
        /// null instead of throwing.
        /// </summary>
        public static ComboboxResult BuildComboboxResult(object uiTemplateEntry)
        {
            Combobox combobox = (Combobox)uiTemplateEntry;

            ComboboxResult result = new ComboboxResult(
                combobox.Name,
                combobox.ValueNames,
                combobox.Values);

            if (combobox.SelectedIndex >= 0 &&
                combobox.SelectedIndex < combobox.Values.Length)
            {
                result.SetResult(combobox.Values[combobox.SelectedIndex]);
            }

            return result;
        }

        public static GroupResult BuildGroupResult(
            string name,
            List<object> items)
        {
            return new GroupResult(name, items);
        }

        public static bool IsInput(object uiTemplateEntry)
        {
            return uiTemplateEntry is Input;
        }

        public static bool IsCombobox(object uiTemplateEntry)
        {
            return uiTemplateEntry is Combobox;
        }

        public static bool IsGroup(object uiTemplateEntry)
        {
            return uiTemplateEntry is Group;
        }
    }
}
