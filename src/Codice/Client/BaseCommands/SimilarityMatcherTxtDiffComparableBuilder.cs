/*
 * Creates TextFile comparables for similarity matching. The whitespace and end-of-line comparison
 * mode is fixed once per builder, and each path's encoding is looked up only once through
 * CachedEncodingProvider.
 */
using Codice.CM.Client.Differences;
using System.Collections.Generic;
using System.Text;

namespace Codice.Client.BaseCommands
{
    internal class SimilarityMatcherTxtDiffComparableBuilder
    {
        ComparisonMethodTypes mComparisonMethod;

        CachedEncodingProvider mEncodingProvider = new CachedEncodingProvider();

        internal SimilarityMatcherTxtDiffComparableBuilder(
            bool bIgnoreEolAndWhitespaces)
        {
            mComparisonMethod = bIgnoreEolAndWhitespaces ?
                            ComparisonMethodTypes.IgnoreEolWhiteSpaces :
                            ComparisonMethodTypes.NotIgnore;
        }

        internal TextFile BuildDiffComparable(string path, byte[] hash)
        {
            return new TextFile(path, hash,
                mComparisonMethod,
                mEncodingProvider.GetEncoding(path));
        }
    }

    /// <summary>
    /// Caches EncodingManager results per path for the provider's lifetime, so repeat lookups for a
    /// path reuse the first result.
    /// </summary>
    internal class CachedEncodingProvider : FileSimilarityCalculator.IEncodingProvider
    {
        public Encoding GetEncoding(string path)
        {
            Encoding result;
            if (!mCachedEncodingTypes.TryGetValue(
                    path, out result))
            {
                result = Common.EncodingManager.GetEncoding(path);
                // Keys use the default case-sensitive string comparer, so paths differing only in
                // case are looked up separately.
                mCachedEncodingTypes.Add(path, result);
            }
            return result;
        }

        Dictionary<string, Encoding> mCachedEncodingTypes = new Dictionary<string, Encoding>();
    }
}
