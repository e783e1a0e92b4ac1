/*
 * Manages triggers: a TriggerInfo is created, deleted or updated, one trigger is fetched by type,
 * subtype and int position, and lists are given by type and subtype or in full.
 * ExecuteAfterTrigger runs for a transaction Guid.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ITriggerHandler
    {
        TriggerInfo CreateTrigger(TriggerInfo trigger);

        void DeleteTrigger(TriggerInfo trigger);

        void UpdateTrigger(TriggerInfo trigger);

        TriggerInfo GetTrigger(
            EnumTriggerType type, EnumTriggerEventType subtype, int position);

        TriggerInfo[] GetTriggerList(
            EnumTriggerType type, EnumTriggerEventType subtype);

        TriggerInfo[] GetFullTriggerList();

        void ExecuteAfterTrigger(Guid trId);
    }
}
