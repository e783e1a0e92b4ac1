/*
 * Pairs the API-key combobox with the single button shown beside it.
 */
namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class UserApiKeySelector
    {
        public readonly Combobox Combobox;
        public readonly Button Button;

        public UserApiKeySelector(
            Combobox combobox,
            Button button)
        {
            Combobox = combobox;
            Button = button;
        }
    }
}
