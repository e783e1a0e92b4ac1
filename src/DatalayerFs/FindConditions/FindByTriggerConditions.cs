/*
 * Filters trigger rows by id, by type and event type, or by type, event type and position. The
 * enum arguments are narrowed to bytes and stored when the condition is built. Each row is then
 * compared field by field, and every listed field must match.
 */
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByTriggerId : IFindCondition<TriggerRow>
    {
        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            return current.Id == mTargetId;
        }

        internal FindByTriggerId(int id)
        {
            mTargetId = id;
        }

        private int mTargetId;
    }

    internal class FindByTriggerType : IFindCondition<TriggerRow>
    {
        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            return current.Type == mTargetType
                && current.EventType == mTargetEventType;
        }

        internal FindByTriggerType(
            EnumTriggerType type,
            EnumTriggerEventType eventType)
        {
            // The enums are cast once here, so Matches only compares stored bytes with the row
            // fields.
            mTargetType = (byte)type;
            mTargetEventType = (byte)eventType;
        }

        private byte mTargetType;
        private byte mTargetEventType;
    }

    internal class FindByTriggerTypeAndPosition : IFindCondition<TriggerRow>
    {
        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            // This is the same test as FindByTriggerType, with an added equality check on
            // Position.
            return current.Type == mTargetType
                && current.EventType == mTargetEventType
                && current.Position == mTargetPosition;
        }

        internal FindByTriggerTypeAndPosition(
            EnumTriggerType type,
            EnumTriggerEventType eventType,
            int position)
        {
            mTargetType = (byte)type;
            mTargetEventType = (byte)eventType;
            mTargetPosition = position;
        }

        private byte mTargetType;
        private byte mTargetEventType;
        private int mTargetPosition;
    }
}
