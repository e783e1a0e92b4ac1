/*
 * Thread-safe registry of connected clients of two kinds. Plugs are kept in a list with id, type
 * and name. Triggers are indexed by event type, and one Trigger instance is shared by every event
 * list it was registered for. A single lock guards both collections.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.WebSockets
{
    public class ClientsRegistry
    {
        /// <summary>
        /// Registering the same id again adds another entry, and an empty events list registers
        /// nothing. For example, events [A, B] put one Trigger into both the A and the B lists.
        /// </summary>
        public void RegisterTrigger(
            string id,
            string name,
            List<TriggerEventType> events)
        {
            Trigger trigger = new Trigger(id, name);

            lock(mLock)
            {
                foreach (TriggerEventType eventType in events)
                {
                    if (!mTriggers.TryGetValue(eventType, out List<Trigger> triggerList))
                    {
                        triggerList = new List<Trigger>();
                        mTriggers.Add(eventType, triggerList);
                    }

                    triggerList.Add(trigger);
                }
            }
        }

        /// <summary>
        /// No check for an existing id is made, so registering the same id twice leaves two entries
        /// and TryUnregisterPlug removes one of them per call.
        /// </summary>
        public void RegisterPlug(string id, ClientType type, string name)
        {
            Plug plugClient = new Plug();
            plugClient.Id = id;
            plugClient.Type = type;
            plugClient.Name = name;

            lock (mLock)
            {
                mPlugs.Add(plugClient);
            }
        }

        public bool TryUnregisterPlug(string id, out string plugName)
        {
            lock (mLock)
            {
                // Scans from the end, so the most recently registered plug with this id is removed
                // and the search stops there.
                for (int i = mPlugs.Count - 1; i >= 0; i--)
                {
                    if (mPlugs[i].Id != id)
                        continue;

                    plugName = mPlugs[i].Name;
                    mPlugs.RemoveAt(i);
                    return true;
                }
            }

            plugName = null;
            return false;
        }

        /// <summary>
        /// Removes every entry with this id from every event list and reports the name of the last
        /// one removed. Lists left empty stay in the dictionary.
        /// </summary>
        public bool TryUnregisterTrigger(string id, out string triggerName)
        {
            triggerName = null;

            lock (mLock)
            {
                foreach (List<Trigger> triggerList in mTriggers.Values)
                {
                    for (int i = triggerList.Count - 1; i >= 0; i--)
                    {
                        if (triggerList[i].Id != id)
                            continue;

                        triggerName = triggerList[i].Name;
                        triggerList.RemoveAt(i);
                    }
                }
            }

            return triggerName != null;
        }

        /// <summary>
        /// Returns the ids of plugs matching both type and name exactly, with ordinal,
        /// case-sensitive comparison, in registration order. The result is empty when nothing
        /// matches.
        /// </summary>
        public List<string> GetClientsByTypeAndName(ClientType type, string name)
        {
            List<string> result = new List<string>();

            lock (mLock)
            {
                foreach (Plug plug in mPlugs)
                {
                    if (plug.Type != type)
                        continue;

                    if (plug.Name != name)
                        continue;

                    result.Add(plug.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a copy so callers can iterate outside the lock without seeing later
        /// registrations or removals; the Trigger objects themselves are shared.
        /// </summary>
        public List<Trigger> GetClientsByTriggerType(TriggerEventType type)
        {
            lock (mLock)
            {
                if (!mTriggers.TryGetValue(type, out List<Trigger> triggers))
                    return new List<Trigger>(0);

                return new List<Trigger>(triggers);
            }
        }

        public class Trigger
        {
            public readonly string Id;
            public readonly string Name;

            internal Trigger(string id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        object mLock = new object();
        List<Plug> mPlugs = new List<Plug>();
        Dictionary<TriggerEventType, List<Trigger>> mTriggers =
            new Dictionary<TriggerEventType, List<Trigger>>();

        class Plug
        {
            internal string Id;
            internal ClientType Type;
            internal string Name;
        }
    }
}
