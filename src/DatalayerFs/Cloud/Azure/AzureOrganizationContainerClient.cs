/*
 * Returns a client for an organization's blob container and creates the container without public
 * access if it is missing; organization 0 uses the server id as the container name, and any other
 * id uses "org-" plus the id.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace DatalayerFs.Cloud.Azure
{
    internal static class AzureOrganizationContainerClient
    {
        internal static BlobContainerClient Get(string serverId, uint orgId, BlobServiceClient client)
        {
            string containerName = orgId == 0 ?
                serverId : string.Format("org-{0}", orgId);

            BlobContainerClient container = client.GetBlobContainerClient(containerName);
            container.CreateIfNotExists(PublicAccessType.None);

            return container;
        }
    }
}
