namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Both sides moved or renamed the same declaration, to different places or names.
    /// </summary>
    public class DivergentMoveConflict : Conflict, IKeepSrcDstResolution
    {
        public DiffMoved Src { get { return (DiffMoved)SrcDiff; } }
        public DiffMoved Dst { get { return (DiffMoved)DstDiff; } }

        /// <summary>
        /// Both moved it to different parents.
        /// </summary>
        public bool IsParentChangedConflict
        {
            get
            {
                return BothContain(MovedType.ParentChanged) && Src.ParentId != Dst.ParentId;
            }
        }

        /// <summary>
        /// Both renamed it, to different names.
        /// </summary>
        public bool IsRenamedConflict
        {
            get
            {
                return BothContain(MovedType.Renamed) &&
                    Src.Declaration.Identifier != Dst.Declaration.Identifier;
            }
        }

        /// <summary>
        /// Both put it under the same parent at different positions.
        /// </summary>
        public bool IsPositionChangedConflict
        {
            get
            {
                return BothContain(MovedType.PositionChanged) &&
                    Src.ParentId == Dst.ParentId &&
                    Src.Position != Dst.Position;
            }
        }

        public DivergentMoveConflict(DiffMoved srcDiff, DiffMoved dstDiff)
            : base(srcDiff, dstDiff)
        {
        }

        bool BothContain(MovedType movedType)
        {
            return MovedTypesOperator.ContainsAny(Src.MovedType, movedType) &&
                MovedTypesOperator.ContainsAny(Dst.MovedType, movedType);
        }
    }
}
