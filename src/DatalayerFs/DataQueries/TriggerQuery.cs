/*
 * Reads trigger rows from the organization-wide triggers file and turns them into TriggerInfo
 * objects, resolving each row's owner id to a SEID through the cache. Lookups by id or by type and
 * position return a single trigger, or null when no row matches. Lookups by type return all
 * matches ordered by position. GetNextTriggerPosition scans the same rows to find the position a
 * new trigger of that type would take.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class TriggerQuery
    {
        internal static TriggerInfo[] GetAllTriggers(uint orgId, StorageFiles storageFiles, Caches.SeidCache seidCache)
        {
            List<TriggerRow> triggers = TriggerReader.ReadAll(storageFiles.GetRepositoriesTriggersFile(orgId));
            return BuildTriggerInfoArray(orgId, triggers, storageFiles, seidCache);
        }

        /// <summary>
        /// Returns null when no row has this id, because ReadFirst gives an empty row in that case.
        /// </summary>
        internal static TriggerInfo FindTriggerById(
            uint orgId,
            int triggerId,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache)
        {
            FindByTriggerId condition = new FindByTriggerId(triggerId);
            TriggerRow trigger = TriggerReader.ReadFirst(
                condition, storageFiles.GetRepositoriesTriggersFile(orgId));
            return BuildSingleTriggerInfo(orgId, ref trigger, storageFiles, seidCache);
        }

        /// <summary>
        /// Matching rows are sorted by ascending Position before conversion, so the array order
        /// follows trigger order within that type and subtype.
        /// </summary>
        internal static TriggerInfo[] FindTriggersByType(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache)
        {
            FindByTriggerType condition = new FindByTriggerType(type, subtype);
            List<TriggerRow> triggers = TriggerReader.Read(
                condition, storageFiles.GetRepositoriesTriggersFile(orgId));
            triggers.Sort(new TriggerComparer());
            return BuildTriggerInfoArray(orgId, triggers, storageFiles, seidCache);
        }

        internal static TriggerInfo FindTriggerByTypeAndPosition(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache)
        {
            FindByTriggerTypeAndPosition condition =
                new FindByTriggerTypeAndPosition(type, subtype, position);
            TriggerRow trigger = TriggerReader.ReadFirst(condition,
                storageFiles.GetRepositoriesTriggersFile(orgId));
            return BuildSingleTriggerInfo(orgId, ref trigger, storageFiles, seidCache);
        }

        /// <summary>
        /// Returns one more than the highest position among triggers of this type and subtype.
        /// Positions 1, 3 and 2 give 4, and no matching triggers give 1.
        /// </summary>
        internal static int GetNextTriggerPosition(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            StorageFiles storageFiles)
        {
            FindByTriggerType condition =
                new FindByTriggerType(type, subtype);
            List<TriggerRow> triggers = TriggerReader.Read(
                condition, storageFiles.GetRepositoriesTriggersFile(orgId));

            int result = 0;
            foreach (TriggerRow row in triggers)
                if (row.Position > result)
                    result = row.Position;

            return result + 1;
        }

        /// <summary>
        /// Orders triggers by ascending Position, using the difference between the two positions as
        /// the comparison result.
        /// </summary>
        class TriggerComparer : IComparer<TriggerRow>
        {
            public int Compare(TriggerRow x, TriggerRow y)
            {
                return (x.Position - y.Position);
            }
        }

        /// <summary>
        /// Converts rows in list order, so any sorting must be done before this call. Each owner id
        /// is looked up in the SEID cache.
        /// </summary>
        static TriggerInfo[] BuildTriggerInfoArray(
            uint orgId,
            List<TriggerRow> triggers,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache)
        {
            TriggerInfo[] result = new TriggerInfo[triggers.Count];

            for (int i = 0; i < result.Length; i++)
            {
                TriggerRow trigger = triggers[i];
                result[i] = BuildTriggerInfo(ref trigger,
                    seidCache.GetRepositoriesSeid(orgId, trigger.OwnerId));
            }

            return result;
        }

        /// <summary>
        /// Maps an empty row, which is what ReadFirst gives when nothing matches, to null instead
        /// of a TriggerInfo.
        /// </summary>
        static TriggerInfo BuildSingleTriggerInfo(
            uint orgId,
            ref TriggerRow trigger,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache)
        {
            if (TriggerRow.IsEmpty(ref trigger))
                return null;

            return BuildTriggerInfo(ref trigger,
                seidCache.GetRepositoriesSeid(orgId, trigger.OwnerId));
        }

        /// <summary>
        /// Copies the row fields and casts the stored type and event type codes to their enums. The
        /// owner SEID is resolved by the caller.
        /// </summary>
        static TriggerInfo BuildTriggerInfo(
            ref TriggerRow trigger, SEID seid)
        {
            TriggerInfo result = new TriggerInfo();

            result.Id = trigger.Id;
            result.Owner = seid;
            result.FIdOwner = trigger.OwnerId;
            result.Position = trigger.Position;
            result.Type = (EnumTriggerType)trigger.Type;
            result.EventType = (EnumTriggerEventType)trigger.EventType;
            result.Name = trigger.Name;
            result.Path = trigger.Path;
            result.Filter = trigger.Filter;
            return result;  
        }
    }
}
