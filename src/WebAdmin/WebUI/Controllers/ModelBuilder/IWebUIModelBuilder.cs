/*
 * Produces the WebUiModel in a single Build call with no arguments.
 */
using WebAdmin.WebUI.Models;

namespace WebAdmin.WebUI.Controllers.ModelBuilder
{
    public interface IWebUiModelBuilder
    {
        WebUiModel Build();
    }
}
