/*
 * Builds S3 object keys in a folder-like layout: organization folder, then rep_ plus the
 * repository id, then a blobs or backup folder, then revision and segment names.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Cloud.S3
{
    internal static class S3BlobKey
    {
        internal static string GetRepBackupFolderPrefix(
             string serverId,
             uint orgId,
             RepId repId)
        {
            return GetRepFolderPrefix(
                serverId, orgId, repId) + "/backup/";
        }

        internal static string GetRepBlobsFolderPrefix(
            string serverId,
            uint orgId,
            RepId repId)
        {
            return GetRepFolderPrefix(
                serverId, orgId, repId) + "/blobs/";
        }

        /// <summary>
        /// Returns one prefix per revision ending in an underscore, so for revision 42 the prefix
        /// matches '42_0', '42_1' and so on but not '420_0'.
        /// </summary>
        internal static List<string> GetSegmentsPrefixes(
            string serverId,
            uint orgId,
            RepId repId,
            ICollection<long> revIds)
        {
            string revisionsPrefix = GetRepBlobsFolderPrefix(serverId, orgId, repId);

            List<string> revisionsToDelete = new List<string>(revIds.Count);

            foreach (long rev in revIds)
                revisionsToDelete.Add(revisionsPrefix + rev.ToString() + "_");

            return revisionsToDelete;
        }

        internal static string GetBlobName(
            long revId,
            ulong segment)
        {
            // Revision 42, segment 3 gives '42_3'.
            return revId.ToString() + "_" + segment.ToString();
        }

        internal static string GetFullKey(
            string serverId, uint orgId, RepId repId, long revId, ulong segment)
        {
            return GetRepBlobsFolderPrefix(
                serverId, orgId, repId) + GetBlobName(revId, segment);
        }

        internal static string GetOrganizationPrefix(string serverId, uint orgId)
        {
            // Organization 0 uses the server id as its folder and any other id uses 'org_' plus
            // the id; orgId 7 gives 'org_7/'.
            return string.Format("{0}/",
                orgId == 0 ? serverId : "org_" + orgId);
        }

        static string GetRepFolderPrefix(string serverId, uint orgId, RepId repId)
        {
            return GetOrganizationPrefix(serverId, orgId) + "rep_" + repId;
        }
    }
}
