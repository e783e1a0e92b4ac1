/*
 * Builds the bucket object names used for repositories. Each name is an organization folder, then
 * a rep_ folder, then blobs/ or backup/, with each blob named revision_segment.
 */
using Codice.CM.Common;

namespace DatalayerFs.Cloud.Google
{
    internal static class GoogleBlobKey
    {
        internal static string GetRevisionSegmentsPrefix(
            string repBlobsPrefix,
            long revId)
        {
            // The trailing underscore makes prefix 42_ match segments of revision 42 such as 42_0
            // and 42_3, but not revision 420.
            return repBlobsPrefix + revId.ToString() + "_";
        }

        internal static string GetRepBlobsFolderPrefix(
            string serverId, uint orgId, RepId repId)
        {
            return GetRepFolderPrefix(serverId, orgId, repId) + "/blobs/";
        }

        internal static string GetRepBackupsFolderPrefix(
            string serverId, uint orgId, RepId repId)
        {
            return GetRepFolderPrefix(serverId, orgId, repId) + "/backup/";
        }

        internal static string GetFullKey(
            string serverId, uint orgId, RepId repId, long revId, ulong segment)
        {
            return GetRepBlobsFolderPrefix(serverId, orgId, repId) +
                GetBlobName(revId, segment);
        }

        internal static string GetBlobName(long revId, ulong segment)
        {
            return revId.ToString() + "_" + segment.ToString();
        }

        internal static string GetOrganizationPrefix(string serverId, uint orgId)
        {
            // Organization 0 means no organization, so the server id becomes the top folder;
            // otherwise the folder is org_ plus the id, for example org_5/.
            return (orgId == NO_ORGANIZATION_ID ? serverId : "org_" + orgId.ToString()) + "/";
        }

        static string GetRepFolderPrefix(string serverId, uint orgId, RepId repId)
        {
            return GetOrganizationPrefix(serverId, orgId) + "rep_" + repId;
        }

        const int NO_ORGANIZATION_ID = 0;
    }
}
