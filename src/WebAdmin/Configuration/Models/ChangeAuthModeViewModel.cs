/*
 * Carries the authentication working mode selected on the change-mode form.
 */
using Codice.CM.Common;

namespace WebAdmin.Configuration.Models
{
    public class ChangeAuthModeViewModel
    {
        public SEIDWorkingMode Mode { get; set; }
    }
}
