/*
 * Whether a trigger runs after its event (0) or before it (1).
 */
namespace Codice.CM.Common
{
    public enum EnumTriggerEventType
    {
        after,
        before
    }
}
