/*
 * Holds one plug's start configuration for PlugConfigStorage; Configuration carries JSON object
 * text and Start is saved as yes or no.
 */
using System;
using System.Reflection;

using Codice.LogWrapper;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PlugConfig
    {
        public string Name;
        public PlugType Type;
        public string Plug;
        public string ApiKey;
        public bool Start;
        public string Configuration;
    }
}
