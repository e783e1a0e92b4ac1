/*
 * Helpers for MovedType used as bit flags. ContainsAny tests for any shared bit and RemoveTypes
 * clears bits, so RemoveTypes(Renamed | PositionChanged, Renamed) gives PositionChanged.
 */
namespace Codice.CM.SemanticMerge
{
    public static class MovedTypesOperator
    {
        public static bool IsEmpty(MovedType types)
        {
            return types == MovedType.None;
        }

        public static bool AreEquals(MovedType types, MovedType matchTo)
        {
            return types == matchTo;
        }

        public static bool ContainsAny(this MovedType types, MovedType matchTo)
        {
            return (types & matchTo) != 0;
        }

        public static MovedType RemoveTypes(MovedType types, MovedType typesToRemove)
        {
            return types & ~typesToRemove;
        }
    }
}
