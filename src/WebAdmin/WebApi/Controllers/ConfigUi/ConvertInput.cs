/*
 * Reads an input's Value as a boolean; null, and any text that bool.TryParse rejects, count as
 * false.
 */
namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public static class ConvertInput
    {
        public static bool ToBool(Input input)
        {
            if (input.Value == null)
            {
                return false;
            }

            bool result;

            if (bool.TryParse(input.Value, out result))
            {
                return result;
            }

            return false;
        }
    }
}
