/*
 * Builds Azure blob key strings for a repository from its id: the repository part is "rep" plus
 * the id, followed by a "/blobs/" or "/backup/" folder.
 */
using Codice.CM.Common;

namespace DatalayerFs.Cloud.Azure
{
    internal static class AzureBlobKey
    {
        internal static string GetRepositoryBackupPrefix(RepId repId)
        {
            return string.Concat(GetRepositoryPrefix(repId), "/backup/");
        }

        internal static string GetRepositoryBlobsPrefix(RepId repId)
        {
            return string.Concat(GetRepositoryPrefix(repId), "/blobs/");
        }

        /// <summary>
        /// For revision 42 and segment 3 this appends "42_3" to the blobs prefix.
        /// GetRevisionSegmentsPrefix stops at "42_", which prefixes every segment of revision 42
        /// but no key of revision 420.
        /// </summary>
        internal static string GetFullName(string repBlobsPrefix, long revId, ulong segment)
        {
            return repBlobsPrefix + revId + "_" + segment;
        }

        internal static string GetRevisionSegmentsPrefix(string repBlobsPrefix, long revId)
        {
            return repBlobsPrefix + revId + "_";
        }

        internal static string GetRepositoryPrefix(RepId repId)
        {
            string repIdInternalFormat = $"rep{repId}";
            return repIdInternalFormat;
        }
    }
}
