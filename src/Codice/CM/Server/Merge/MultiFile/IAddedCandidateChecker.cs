/*
 * Decides whether a merge conflict or a difference is a possible candidate, given which side
 * contributed it and a Language. AddedContributor names that side.
 */
using Codice.CM.Common.Merge;
using Codice.Tree;

namespace Codice.CM.Server.Merge.MultiFile
{
    public interface IAddedCandidateChecker
    {
        bool IsPossibleCandidate(
            MergeConflict conflict,
            AddedContributor contributor,
            Language language);

        bool IsPossibleCandidate(
            Difference difference,
            AddedContributor contributor,
            Language language);
    }

    /// <summary>
    /// Has the members Src, Dst and Both, with the implicit values 0, 1 and 2.
    /// </summary>
    public enum AddedContributor
    {
        Src,
        Dst,
        Both
    }
}
