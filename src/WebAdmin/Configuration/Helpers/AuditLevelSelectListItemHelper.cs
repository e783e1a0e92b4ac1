/*
 * Builds drop-down items for every AuditLevel value, in the order Enum.GetValues returns them, and
 * marks the value equal to currentLevel as selected.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc.Rendering;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Helpers
{
    public static class AuditLevelSelectListItemHelper
    {
        public static List<SelectListItem> CreateSelectItems(AuditLevel currentLevel)
        {
            List<SelectListItem> items = new List<SelectListItem>();

            foreach (AuditLevel level in Enum.GetValues(typeof(AuditLevel)))
            {
                // Value holds the enum member name. Text comes from LevelDescription, which yields
                // an empty string for any level it has no case for.
                items.Add(new SelectListItem
                {
                    Value = level.ToString(),
                    Text = LevelDescription.GeDescription(level),
                    Selected = currentLevel == level
                });
            }

            return items;
        }
    }
}
