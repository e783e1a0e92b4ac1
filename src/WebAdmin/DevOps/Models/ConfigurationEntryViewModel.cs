/*
 * Pairs an untyped configuration Entry with a Prefix string.
 */
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Models
{
    public class ConfigurationEntryViewModel
    {
        public string Prefix { get; set; }
        public object Entry { get; set; }
    }
}
