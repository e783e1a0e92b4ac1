/*
 * Label text, description and label size for one form element; the constructor always replaces the
 * None initializer on NameSize.
 */
namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class Texts
    {
        public enum Size
        {
            Small,
            Medium,
            Big,
            None
        }

        public readonly string DisplayName;
        public readonly string Description;
        public readonly Size NameSize = Size.None;

        public Texts(string displayName, string description, Size size)
        {
            DisplayName = displayName;
            Description = description;
            NameSize = size;
        }
    }
}
