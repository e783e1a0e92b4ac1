/*
 * Resolves where cloud configuration files live. A rooted configured path is used as is; a
 * relative one is combined with the server path. Each organization gets a subfolder of that base,
 * which is passed to EnsureDirectoryExists.Create before the file path inside it is returned.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    public static class CloudConfigFolder
    {
        public static string GetCloudConfigFolder()
        {
            string cloudConfigPath = ServerConf.Get().GetCloudConfigPath();

            // Example: a configured relative path "cloud" becomes the server path joined with
            // "cloud", while an absolute path is returned unchanged.
            if (Path.IsPathRooted(cloudConfigPath))
                return cloudConfigPath;

            return Path.Combine(ServerPath.Get(), cloudConfigPath);
        }

        // Each organization has its own folder to hold the config files.
        // This way we can prevent/reduce collisions.
        public static string GetOrganizationFilePath(uint orgId, string file)
        {
            return GetOrganizationFilePathFromBasePath(
                GetCloudConfigFolder(), orgId, file);
        }

        public static string GetOrganizationFilePathFromBasePath(
            string basePath, uint orgId, string file)
        {
            string orgFolderPath = Path.Combine(basePath, OrganizationFolder.Get(orgId));

            EnsureDirectoryExists.Create(orgFolderPath);

            return Path.Combine(orgFolderPath, file);
        }
    }
}
