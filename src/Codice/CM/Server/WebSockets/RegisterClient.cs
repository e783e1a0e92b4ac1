/*
 * Parses and validates a register message: the client type, its name and, for triggers, the events
 * it subscribes to.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.WebSockets
{
    internal static class RegisterClient
    {
        internal static Data ParseMessage(string message)
        {
            Data data = new Data();

            // Type matching ignores case. An unknown type makes the whole message null, which
            // IsValidMessage rejects.
            if (!Enum.TryParse<ClientType>(
                    JSONReader.ReadProperty(message, TYPE), true, out data.Type))
                return null;

            data.Name = JSONReader.ReadProperty(message, NAME);

            List<string> list = JSONReader.ReadPropertyList(message, EVENT_LIST);

            data.EventList = ParseEventList(list);

            return data;
        }

        static List<TriggerEventType> ParseEventList(List<string> events)
        {
            List<TriggerEventType> parsedEvents = new List<TriggerEventType>();
            foreach (string eventString in events)
            {
                TriggerEventType type;

                // Unrecognized event names are dropped silently, so a list of only unknown events
                // leaves a trigger with zero events.
                if (Enum.TryParse<TriggerEventType>(
                        eventString, true, out type))
                {
                    parsedEvents.Add(type);
                }
            }
            return parsedEvents;
        }

        internal static bool IsValidMessage(Data data)
        {
            if (data == null)
                return false;

            // Triggers need at least one recognized event and no name, while other types need a
            // non-empty name.
            if (data.Type == ClientType.Trigger)
                return data.EventList.Count > 0;

            return !string.IsNullOrEmpty(data.Name);
        }

        internal class Data
        {
            internal ClientType Type;
            internal string Name;
            internal List<TriggerEventType> EventList;
        }

        const string TYPE = "type";
        const string NAME = "name";
        const string EVENT_LIST = "eventlist";
    }
}
