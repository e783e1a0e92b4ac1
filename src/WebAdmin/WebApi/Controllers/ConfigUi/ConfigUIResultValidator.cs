using Codice.Utils;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// Checks for submitted values. Empty values always pass, so required fields need checking
    /// elsewhere.
    /// </summary>
    public static class ConfigUIResultValidator
    {
        public static bool IsIntValid(InputResult inputResult)
        {
            if (string.IsNullOrEmpty(inputResult.Value))
            {
                // From HTML5 "Note that empty strings are allowed,
                // to support non-required inputs."
                // from https://www.w3.org/TR/html5/sec-forms.html#floating-point-numbers
                return true;
            }

            int result;
            // int.TryParse rejects values outside the Int32 range and decimals.
            return int.TryParse(inputResult.Value, out result);
        }

        public static bool IsEmailValid(InputResult inputResult)
        {
            if (string.IsNullOrEmpty(inputResult.Value))
            {
                // From HTML5 "Note that empty strings are allowed,
                // to support non-required inputs."
                // from https://www.w3.org/TR/2012/WD-html5-20121025/forms.html
                return true;
            }

            return EmailAddressValidator.IsValidEmail(inputResult.Value);
        }

        public static bool IsInputType(object uiResultEntry)
        {
            return uiResultEntry is InputResult;
        }

        public static bool IsInputIntType(InputResult inputResult)
        {
            return inputResult.InputType == Input.Type.Int;
        }

        public static bool IsInputEmailType(InputResult inputResult)
        {
            return inputResult.InputType == Input.Type.Email;
        }
    }
}
