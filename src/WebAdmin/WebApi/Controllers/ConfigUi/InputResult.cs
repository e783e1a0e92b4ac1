/*
 * Holds an input's name, type and value for conversion into config; Value is null until SetResult
 * stores any string.
 */
namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class InputResult
    {
        string mValue;

        public readonly string Name;
        public readonly Input.Type InputType;
        public string Value { get { return mValue; } }

        public InputResult(string name, Input.Type inputType)
        {
            Name = name;
            InputType = inputType;
        }

        public void SetResult(string result)
        {
            mValue = result;
        }
    }
}
