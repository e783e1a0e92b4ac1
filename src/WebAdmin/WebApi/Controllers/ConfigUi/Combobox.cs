/*
 * Dropdown description. Values holds the option texts that are shown, ValueNames holds the
 * parallel names stored in config, and the writable SelectedIndex points into both arrays.
 */
namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class Combobox
    {
        public readonly string Name;
        public readonly Texts Texts;
        public readonly string[] Values;
        public readonly string[] ValueNames;

        public int SelectedIndex;

        public Combobox(
            string name,
            Texts texts,
            string[] values,
            string[] valueNames,
            int selectedIndex)
        {
            Name = name;
            Texts = texts;
            Values = values;
            ValueNames = valueNames;
            SelectedIndex = selectedIndex;
        }
    }
}
