/*
 * Chooses the encoding of a merge result from the base, source and destination encodings of an
 * item's contributors, leaving the decision to MergeEncodingCalculator.
 */
using System.Text;

using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    public static class ResultEncoding
    {
        public static Encoding Get(SemanticMergeSource.ItemContributors contributor)
        {
            return MergeEncodingCalculator.CalculateResultEncoding(
                contributor.Base.Encoding, contributor.Src.Encoding, contributor.Dst.Encoding);
        }
    }
}
