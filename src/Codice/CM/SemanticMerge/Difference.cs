/*
 * Data types for single diff results. Difference holds the declaration, its parent id, its
 * position and the kind of change. DiffChanged adds the base declaration it was compared against,
 * and DiffMoved adds the base parent, the base position and the MovedType flags. DiffMoved can
 * also test whether two moves agree or conflict.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class Difference
    {
        public DifferenceType Type { get; private set; }
        public Declaration Declaration { get; private set; }
        public long ParentId { get; private set; }
        public int Position { get; set; }
        public string Description { get; set; }

        public Difference(
            Declaration declaration,
            long parentId,
            int position,
            DifferenceType type)
        {
            Declaration = declaration;
            ParentId = parentId;
            Position = position;
            Type = type;
        }
    }

    public class DiffChanged : Difference
    {
        public Declaration BaseDeclaration { get; set; }

        public DiffChanged(
            Declaration declaration,
            long parentId,
            int position,
            DifferenceType type,
            Declaration baseDeclaration)
            : base(declaration, parentId, position, type)
        {
            BaseDeclaration = baseDeclaration;
        }

        /// <summary>
        /// True when the base and current declarations have different file identifiers, so the
        /// change spans files.
        /// </summary>
        public bool IsMultiFile()
        {
            return BaseDeclaration.FileIdentifier !=
                Declaration.FileIdentifier;
        }
    }

    public class DiffMoved : DiffChanged
    {
        public long BaseParentId { get; private set; }
        public int BasePosition { get; set; }
        public MovedType MovedType { get; private set; }

        public DiffMoved(
            MovedType movedType,
            Declaration declaration,
            long parentId,
            int position,
            DifferenceType type,
            Declaration baseDeclaration,
            long baseParentId,
            int basePosition)
            : base(declaration, parentId, position, type, baseDeclaration)
        {
            BaseParentId = baseParentId;
            BasePosition = basePosition;
            MovedType = movedType;
        }

        /// <summary>
        /// Two moves agree when they have the same flags, the same target parent and the same
        /// declaration identifier; positions are only compared when PositionChanged is set.
        /// </summary>
        internal bool IsSameMoved(DiffMoved diffMoved)
        {
            if (MovedType != diffMoved.MovedType)
                return false;

            if (ParentId != diffMoved.ParentId)
                return false;

            if (Declaration.Identifier != diffMoved.Declaration.Identifier)
                return false;

            if (!MovedTypesOperator.ContainsAny(MovedType, MovedType.PositionChanged))
                return true;

            return Position == diffMoved.Position;
        }

        /// <summary>
        /// Renamed is stripped from both sides first, so a rename alone never decides the parent or
        /// position checks.
        /// </summary>
        internal bool IsConflictedMoved(DiffMoved diffMoved)
        {
            MovedType thisMoveType = MovedTypesOperator.RemoveTypes(
                MovedType, MovedType.Renamed);

            MovedType diffMoveType = MovedTypesOperator.RemoveTypes(
                diffMoved.MovedType, MovedType.Renamed);

            // Both moves were only renames: they conflict when they give the declaration different
            // identifiers.
            if (MovedTypesOperator.IsEmpty(thisMoveType)
                && MovedTypesOperator.IsEmpty(diffMoveType))
            {
                return Declaration.Identifier != diffMoved.Declaration.Identifier;
            }

            // Only one side moved beyond a rename, so this is not treated as a conflict.
            if (MovedTypesOperator.IsEmpty(thisMoveType) ||
                 MovedTypesOperator.IsEmpty(diffMoveType))
                return false;

            if (thisMoveType != diffMoveType)
                return true;

            if (ParentId != diffMoved.ParentId)
                return true;

            // Example: both moves are ParentChanged with the same parent and one is also Renamed;
            // this gives false, since positions are not compared.
            if (!MovedTypesOperator.ContainsAny(MovedType, MovedType.PositionChanged))
                return false;

            return !(Position == diffMoved.Position);
        }
    }

}
