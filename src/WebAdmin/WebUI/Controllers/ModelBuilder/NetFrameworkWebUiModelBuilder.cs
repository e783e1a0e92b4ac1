using System.Reflection;

using WebAdmin.WebUI.Models;

namespace WebAdmin.WebUI.Controllers.ModelBuilder
{
    internal class NetFrameworkWebUiModelBuilder : IWebUiModelBuilder
    {
        WebUiModel IWebUiModelBuilder.Build()
        {
            return new WebUiModel
            {
                Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
            };
        }
    }
}
