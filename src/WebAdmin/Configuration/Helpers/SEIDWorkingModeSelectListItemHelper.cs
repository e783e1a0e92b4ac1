/*
 * Builds the drop-down of working modes a user can switch to. It skips the current mode and every
 * mode that IsConfigurableWorkingMode rejects. Exactly four modes pass that check, so
 * NameWorkingMode and any other value are never offered.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using Microsoft.AspNetCore.Mvc.Rendering;

namespace WebAdmin.Configuration.Helpers
{
    public static class SEIDWorkingModeSelectListItemHelper
    {
        public static List<SelectListItem> CreateSelectItems(SEIDWorkingMode currentWorkingMode)
        {
            List<SelectListItem> items = new List<SelectListItem>();

            foreach (SEIDWorkingMode level in System.Enum.GetValues(typeof(SEIDWorkingMode)))
            {
                //NameWorkingMode must not be configurable, only NameIDWorkingMode
                if (level != currentWorkingMode && IsConfigurableWorkingMode(level))
                {
                    // Item texts come from SEIDWorkingModeDescription.GetName. The current mode is
                    // never in the list, so no item is marked Selected.
                    items.Add(new SelectListItem
                    {
                        Value = level.ToString(),
                        Text = SEIDWorkingModeDescription.GetName(level)
                    });
                }
            }

            return items;
        }

        /// <summary>
        /// Returns true only for the four listed modes. The switch has no default, so every other
        /// value falls through to false.
        /// </summary>
        public static bool IsConfigurableWorkingMode(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.ADWorkingMode:
                case SEIDWorkingMode.LDAPWorkingMode:
                case SEIDWorkingMode.NameIDWorkingMode:
                case SEIDWorkingMode.UPWorkingMode:
                    return true;
            }

            return false;
        }
    }
}
