/*
 * Resolves a path into its mount point, its repository info or its repository spec.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface IMountPointResolver
    {
        MountPointWithPath GetMountPointFromPath(string cmpath);

        RepositoryInfo GetRepositoryInfoFromPath(string cmpath);

        RepositorySpec GetRepositorySpecFromPath(string cmpath);
    }
}
