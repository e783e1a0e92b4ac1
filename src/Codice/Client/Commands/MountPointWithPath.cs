using System;

using Codice.Client.Commands.Mount;
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    /// <summary>
    /// Stores information about a mount point:
    /// mount identifier (who it was constructed for): needed to distinguish:
    /// 1) /src/file.c : inside workspace root
    ///		2) /src/file.c : inside M1/src
    ///		3) /src/file.c : inside M3/src where there is an overlapping mount point
    /// mount path: the full path of the mount on the repository
    /// /M1: M1 mount point, M1
    /// /: workspace root, WORKSPACE_ROOT
    /// /M3/..., M3/overlappingMountPoints, NOTLOADED_ROOT
    /// 
    /// also needed: the server information where the mount path lives
    /// </summary>
    public class MountPointWithPath : IEquatable<MountPointWithPath>
    {
        public MountPointWithPath(
            MountPointId mountId,
            RepositorySpec repSpec,
            string mountPath)
            :this(new MountPoint(mountId, repSpec), mountPath)
        {
        }

        /// <summary>
        /// Both the mount and a non-empty mount path are required; root mounts use "/".
        /// </summary>
        public MountPointWithPath(MountPoint mount, string mountPath)
        {
            CmAssert.CheckForNullParams(mount);
            CmAssert.CheckForEmptyStringParam(mountPath);

            mMount = mount;
            mMountPath = mountPath;
        }

        public MountPointId Id { get { return mMount.Id; } }
        public RepositorySpec RepSpec { get { return mMount.RepSpec; } }
        public string MountPath { get { return mMountPath; } }
        public MountPoint Mount { get { return mMount; } }

        /// <summary>
        /// Root-ness is decided by the mount id, not by the path text.
        /// </summary>
        public bool IsWorkspaceRoot { get { return mMount.Id.IsWorkspaceRoot; } }
        public bool IsNotLoadedRoot { get { return mMount.Id.IsNotLoadedRoot; } }
        public bool IsRoot { get { return mMount.Id.IsRoot; } }

        public static MountPointWithPath BuildWorkspaceRootMountPoint(
            RepositoryInfo repInfo)
        {
            return BuildWorkspaceRootMountPoint(repInfo.GetRepSpec());
        }

        public static MountPointWithPath BuildWorkspaceRootMountPoint(
            RepositorySpec repSpec)
        {
            return new MountPointWithPath(
                MountPoint.BuildWorkspaceRootMountPoint(repSpec), "/");
        }

        public static MountPointWithPath BuildNotLoadedRootMountPoint(
            RepositoryInfo repInfo)
        {
            return BuildNotLoadedRootMountPoint(repInfo.GetRepSpec());
        }

        public static MountPointWithPath BuildNotLoadedRootMountPoint(
            RepositorySpec repSpec)
        {
            return new MountPointWithPath(
                MountPoint.BuildNotLoadedRootMountPoint(repSpec), "/");
        }

        /// <summary>
        /// Root mounts already use full paths. Otherwise the mount path is prefixed, e.g. mount
        /// "/M1" with "/src/a.c" gives "/M1/src/a.c"; "/" alone maps to "/M1" to avoid a trailing
        /// slash.
        /// </summary>
        public string GetFullCmPath(string cmPath)
        {
            if (IsRoot)
                return cmPath;

            if (cmPath == "/")
                return MountPath;

            return MountPath + cmPath;
        }

        /// <summary>
        /// Inverse of GetFullCmPath. The path is assumed to start with MountPath: "/M1/src/a.c"
        /// gives "/src/a.c", and "/M1" itself gives "/". Null or empty input is returned unchanged.
        /// </summary>
        public string GetRelativeCmPath(string cmPath)
        {
            if (IsRoot)
                return cmPath;

            if (string.IsNullOrEmpty(cmPath))
                return cmPath;

            if (MountPath == cmPath)
                return "/";

            // note: the leading slash is conserved
            return cmPath.Substring(MountPath.Length);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountPointWithPath);
        }

        /// <summary>
        /// Equality and hashing use only the mount id, so two instances with different paths or
        /// repositories but the same id are equal.
        /// </summary>
        public override int GetHashCode()
        {
            return mMount.Id.GetHashCode();
        }

        public bool Equals(MountPointWithPath other)
        {
            if (other == null)
                return false;

            return mMount.Id.Equals(other.mMount.Id);
        }

        readonly MountPoint mMount;
        readonly string mMountPath;
    }
}
