/*
 * Pairs a plug combobox with its action buttons and the kind of plug it lists, so issue-tracker,
 * CI and notifier selectors can be told apart.
 */
using System.Collections.Generic;

using Codice.CM.Server.Devops;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class PlugSelector
    {
        public readonly Combobox Combobox;
        public readonly List<Button> Buttons;
        public readonly PlugType PlugType;

        public PlugSelector(
            Combobox combobox,
            List<Button> buttons,
            PlugType type)
        {
            Combobox = combobox;
            Buttons = buttons;
            PlugType = type;
        }
    }
}
