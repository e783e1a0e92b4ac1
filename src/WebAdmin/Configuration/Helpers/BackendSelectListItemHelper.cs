/*
 * Builds drop-down items for the backends a user can switch to. It leaves out the currently
 * configured backend and one fixed value excluded by the check below, and labels each item with
 * BackendName.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc.Rendering;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Helpers
{
    public static class BackendSelectListItemHelper
    {
        public static List<SelectListItem> CreateSelectItems(Backend currentBackend)
        {
            List<SelectListItem> items = new List<SelectListItem>();

            foreach (Backend level in Enum.GetValues(typeof(Backend)))
            {
                // The current backend is always skipped, so no item is ever marked Selected. The
                // list is empty when no other eligible value exists.
                if (level != currentBackend && level != Backend.Oracle)
                {
                    items.Add(new SelectListItem
                    {
                        Value = level.ToString(),
                        Text = BackendName.GetReadableBackendName(level)
                    });
                }
            }

            return items;
        }
    }
}
