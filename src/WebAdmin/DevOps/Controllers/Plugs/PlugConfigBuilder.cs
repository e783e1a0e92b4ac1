/*
 * Turns a plug edit model into a stored PlugConfig. The UI fields pass through the same UI-result,
 * config and JSON builders used for mergebots and end up as a JSON string. The name, API key and
 * auto-start flag are copied straight from the model, and the type name is stored in Plug.
 */
using Codice.CM.Server.Devops;

using WebAdmin.WebApi.Controllers.ConfigUi;

using Newtonsoft.Json.Linq;

using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    internal class PlugConfigBuilder
    {
        internal static PlugConfig Build(
            string plugTypeName, PlugType plugType, PlugConfigModel model)
        {
            JObject jsonConfig = JsonConfig.BuildJsonObject(
                ConfigBuilder.BuildFromUIResult(
                    MergebotConfigUIResult.Build(model.ConfigurationFields)));

            PlugConfig plugConfig = new PlugConfig()
            {
                Name = model.DisplayName,
                ApiKey = model.ApiKey,
                Start = model.StartAutomatically,
                Plug = plugTypeName,
                Type = plugType,
                Configuration = jsonConfig.ToString()
            };

            return plugConfig;
        }
    }
}
