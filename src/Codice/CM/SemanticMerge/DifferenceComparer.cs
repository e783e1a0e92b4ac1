/*
 * Compares two Difference objects field by field, picking the comparison from their runtime type.
 * Two nulls are equal and one null is not. Objects of different exact types, such as a DiffChanged
 * and a DiffMoved, are never equal. Description is not compared.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class DifferenceComparer
    {
        public static bool EqualsDifference(Difference src, Difference dst)
        {
            if (src == null || dst == null)
                return src == dst;

            if (src.GetType() != dst.GetType())
                return false;

            // DiffMoved is tested before DiffChanged because it derives from it and would
            // otherwise lose its move fields in the comparison.
            if (src is DiffMoved)
                return EqualsDiffMoved((DiffMoved)src, (DiffMoved)dst);

            if (src is DiffChanged)
                return EqualsDiffChanged((DiffChanged)src, (DiffChanged)dst);

            return EqualsDifferenceBase(src, dst);
        }

        static bool EqualsDiffMoved(DiffMoved src, DiffMoved dst)
        {
            return
                EqualsDiffChanged(src, dst) &&
                src.BaseParentId == dst.BaseParentId &&
                src.BasePosition == dst.BasePosition &&
                src.MovedType == dst.MovedType;
        }

        static bool EqualsDiffChanged(DiffChanged src, DiffChanged dst)
        {
            return
                EqualsDifferenceBase(src, dst) &&
                DeclarationComparer.EqualsDeclaration(
                    src.BaseDeclaration, dst.BaseDeclaration);
        }

        static bool EqualsDifferenceBase(Difference src, Difference dst)
        {
            return
                src.Type == dst.Type &&
                DeclarationComparer.EqualsDeclaration(
                    src.Declaration, dst.Declaration) &&
                src.Declaration.Id == dst.Declaration.Id &&
                src.ParentId == dst.ParentId &&
                src.Position == dst.Position;
        }
    }
}
