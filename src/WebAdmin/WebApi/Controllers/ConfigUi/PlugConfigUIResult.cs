/*
 * Builds the result list for a plug configuration UI, keeping the input entries in order and
 * skipping every other kind without error.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    static class PlugConfigUIResult
    {
        internal static List<object> Build(List<object> uiTemplateEntries)
        {
            List<object> result = new List<object>(uiTemplateEntries.Count);

            foreach (object uiTemplateEntry in uiTemplateEntries)
            {
                if (ConfigUIResult.IsInput(uiTemplateEntry))
                    result.Add(ConfigUIResult.BuildInputResult(uiTemplateEntry));
            }

            return result;
        }
    }
}
