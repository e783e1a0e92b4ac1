/*
 * Converts a mergebot configuration UI template into result objects, entry by entry and in order.
 * API key selectors and plug selectors are rendered from their inner combobox. Plain inputs and
 * comboboxes go through ConfigUIResult. Groups recurse into their own elements and wrap the result
 * under the group name.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    static class MergebotConfigUIResult
    {
      internal static List<object> Build(List<object> uiTemplateEntries)
      {
         List<object> result = new List<object>(uiTemplateEntries.Count);

         foreach (object uiTemplateEntry in uiTemplateEntries)
         {
            // Checked first so that selectors take this branch even if a later, more generic test
            // would also match them.
            if (uiTemplateEntry is UserApiKeySelector)
            {
               UserApiKeySelector ApiKeySelector = (UserApiKeySelector)uiTemplateEntry;
               result.Add(ConfigUIResult.BuildComboboxResult(ApiKeySelector.Combobox));
               continue;
            }

            if (uiTemplateEntry is PlugSelector)
            {
               PlugSelector pluginSelector = (PlugSelector)uiTemplateEntry;
               result.Add(ConfigUIResult.BuildComboboxResult(pluginSelector.Combobox));
               continue;
            }

            if (ConfigUIResult.IsInput(uiTemplateEntry))
            {
               result.Add(ConfigUIResult.BuildInputResult(uiTemplateEntry));
               continue;
            }

            if (ConfigUIResult.IsCombobox(uiTemplateEntry))
            {
               result.Add(ConfigUIResult.BuildComboboxResult(uiTemplateEntry));
               continue;
            }

            if (ConfigUIResult.IsGroup(uiTemplateEntry))
            {
               Group group = (Group)uiTemplateEntry;
               result.Add(ConfigUIResult.BuildGroupResult(
                 group.Name, Build(group.UIElements)));
               continue;
            }
         }

         // Entries that match no branch are dropped, so the list can be shorter than the template.
         return result;
      }
   }
}
