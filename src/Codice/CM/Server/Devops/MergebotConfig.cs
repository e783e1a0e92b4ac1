/*
 * Data holder for one mergebot's start configuration, which MergebotConfigStorage reads from and
 * writes to JSON files.
 */
using System.Reflection;

namespace Codice.CM.Server.Devops
{
    [Obfuscation(Exclude = true)]
    public class MergebotConfig
    {
        public string Name;
        public string Description;
        public string Type;
        public string ApiKey;
        public bool Start;
        public string Configuration;
    }
}
