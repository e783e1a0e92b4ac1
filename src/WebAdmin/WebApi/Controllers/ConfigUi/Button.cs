/*
 * Immutable caption and style pair for a button; the None initializer on ButtonType is always
 * overwritten by the constructor.
 */
namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class Button
    {
        public enum Type
        {
            Default,
            Success,
            None
        }

        public readonly string DisplayName;
        public readonly Type ButtonType = Type.None;

        public Button(string displayName, Type type)
        {
            DisplayName = displayName;
            ButtonType = type;
        }
    }
}
