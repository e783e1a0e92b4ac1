/*
 * Plain data holder for a built-in plug type: its name, display name, PlugType and description.
 */
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Models
{
    public class BuiltInPlugTypeModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public PlugType Type { get; set; }
        public string Description { get; set; }
    }
}
