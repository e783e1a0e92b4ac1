/*
 * Gathers four memory-mapped storage files of one repository, in the fixed order branches, labels,
 * attributes and links, and keeps a static table of four integer sizes.
 */
using Codice.CM.Common;

namespace DatalayerFs
{
    internal static class RepositoryAclObjects
    {
        /// <summary>
        /// A new array is built on each call; the files themselves come from storageFiles.
        /// </summary>
        internal static IMemoryMappedStorageFile[] GetFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            return new IMemoryMappedStorageFile[]
            {
                storageFiles.GetRepositoryBranchesFile(orgId, repId),
                storageFiles.GetRepositoryLabelsFile(orgId, repId),
                storageFiles.GetRepositoryAttributesFile(orgId, repId),
                storageFiles.GetRepositoryLinksFile(orgId, repId)
            };
        }

        internal static readonly int[] StructSizes =
        {
            52, 48,
            44, 44
        };
    }
}
