/*
 * Result counterpart of a group: its name and the child result objects, which are read back
 * recursively.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class GroupResult
    {
        public readonly string Name;
        public readonly List<object> Items;

        public GroupResult(string name, List<object> items)
        {
            Name = name;
            Items = items;
        }
    }
}
