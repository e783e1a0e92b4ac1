/*
 * Holds the version string passed to the WebUI view.
 */
namespace WebAdmin.WebUI.Models
{
    public class WebUiModel
    {
        public string Version { get; set; }
    }
}
