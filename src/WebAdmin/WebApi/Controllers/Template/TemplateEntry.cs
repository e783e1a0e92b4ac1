/*
 * One node of a template tree: a name that becomes one segment of its qualified name, display
 * text, a type, a description, and child entries in Items, which may be null.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Template
{
    public class TemplateEntry
    {
        public readonly string Name;
        public readonly string DisplayName;
        public readonly string Type;
        public readonly string Description;
        public readonly List<TemplateEntry> Items;

        public TemplateEntry(string name, string displayName, string type, string description, List<TemplateEntry> items)
        {
            Name = name;
            DisplayName = displayName;
            Type = type;
            Description = description;
            Items = items;
        }
    }
}
