using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Trigger information
    /// </summary>
    [Serializable]
    public class TriggerInfo : ObjectInfo
    {
        /// <summary>
        /// Plain serializable data record; fields are set directly by callers.
        /// </summary>
        public long Id;                                        // Trigger id
        public string Name;                                    // Trigger name
        public EnumTriggerType Type;                           // Trigger type
        public EnumTriggerEventType EventType;                 // Trigger event type
        public string Path;                                    // Directory path to apply trigger
        public string Filter;                                  // Wildcards for filtering
        /// <summary>
        /// -1 stays as the value when no execution position is assigned.
        /// </summary>
        public int Position = -1;                              // Position for execution order

        public TriggerInfo() { }
    }
}
