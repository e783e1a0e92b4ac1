/*
 * These flags combine, so Renamed | ParentChanged is 0x5, while None is 0.
 */
namespace Codice.CM.SemanticMerge
{
    [System.Flags]
    public enum MovedType
    {
        None = 0x0,
        Renamed = 0x1,
        PositionChanged = 0x2,
        ParentChanged = 0x4,
    }
}
