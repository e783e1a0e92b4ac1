/*
 * Describes one form field; Value is the only writable field, so submitted content can be stored
 * on it.
 */
namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class Input
    {
        public enum Type
        {
            Bool,
            Int,
            String,
            Password,
            Email
        }

        public readonly string Name;
        public readonly Texts Texts;
        public readonly Type InputType;
        public string Value;

        public Input(string name, Texts texts, Type inputType, string value)
        {
            Name = name;
            Texts = texts;
            InputType = inputType;
            Value = value;
        }
    }
}
