/*
 * Chooses text encodings for a three-way merge. Each contributor's encoding comes from
 * EncodingManager, with a supplied or global default as fallback. The result encoding is then
 * derived from the base, left and right encodings.
 */
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Client.Differences
{
    public static class MergeEncodingCalculator
    {
        /// <summary>
        /// Lookup order: the encoding EncodingManager reports for the path, then defaultEncoding,
        /// then EncodingManager.DefaultEncoding.
        /// </summary>
        public static Encoding GetContributorEncoding(
            string contributorPath,
            Encoding defaultEncoding)
        {
            Encoding encoding = EncodingManager.GetEncoding(contributorPath);

            if (encoding != null)
                return encoding;

            if (defaultEncoding != null)
                return defaultEncoding;

            return EncodingManager.DefaultEncoding;
        }

        /// <summary>
        /// When one side still has the base encoding, the other side's change wins; for example,
        /// base and left UTF-8 with right UTF-16 gives right. Otherwise preference goes to UTF-16,
        /// then UTF-8, then UTF-7, checking right before left. Null means no rule applied.
        /// </summary>
        public static Encoding CalculateResultEncoding(
            Encoding baseEncoding,
            Encoding leftEncoding,
            Encoding rightEncoding)
        {
            if (baseEncoding == leftEncoding)
                return rightEncoding;

            if (baseEncoding == rightEncoding)
                return leftEncoding;

            if (leftEncoding == rightEncoding)
                return rightEncoding;

            if (leftEncoding == null)
                return rightEncoding;

            if (rightEncoding == null)
                return leftEncoding;

            // Both sides are non-null by this point, since earlier checks return when either is
            // null. Code page checks catch matches with base that == did not.
            if (baseEncoding != null)
            {
                if (baseEncoding.CodePage == leftEncoding.CodePage)
                    return rightEncoding;

                if (baseEncoding.CodePage == rightEncoding.CodePage)
                    return leftEncoding;
            }

            if (rightEncoding is UnicodeEncoding)
                return rightEncoding;

            if (leftEncoding is UnicodeEncoding)
                return leftEncoding;

            if (rightEncoding is UTF8Encoding)
            {
                // In some contributors encoding can be: UTF8 with or without BOM.
                if (leftEncoding == EncodingManager.UTF8WithoutBOM)
                    return leftEncoding;
                return rightEncoding;
            }

            if (leftEncoding is UTF8Encoding)
            {
                if (rightEncoding == EncodingManager.UTF8WithoutBOM)
                    return rightEncoding;
                return leftEncoding;
            }

            if (rightEncoding is UTF7Encoding)
                return rightEncoding;

            if (leftEncoding is UTF7Encoding)
                return leftEncoding;

            return null;
        }
    }
}
