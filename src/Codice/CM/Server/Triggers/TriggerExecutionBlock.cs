using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Triggers
{
    /// <summary>
    /// What one operation hands to its triggers: the environment variables, the standard input
    /// lines, and the server.conf trigger variables that are replaced in each trigger command.
    /// </summary>
    public class TriggerExecutionBlock
    {
        public readonly EnumTriggerType Type;
        public readonly EnumTriggerEventType EventType;
        public readonly string ObjectName;
        public readonly string RepName;

        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        public readonly ArrayList Input = new ArrayList();
        public readonly Dictionary<string, string> TriggerVariables = new Dictionary<string, string>();

        public TriggerExecutionBlock(
            EnumTriggerType type,
            EnumTriggerEventType eventType,
            string objectName,
            string repName)
        {
            Type = type;
            EventType = eventType;
            ObjectName = objectName;
            RepName = repName;
        }
    }
}
