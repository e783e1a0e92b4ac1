/*
 * Pairs a mount point identifier with the repository it refers to, rejecting null for either.
 * Equality and hash code use only the identifier, so two instances with the same id but different
 * repository specs are equal and act as the same key in sets and dictionaries.
 */
using System;

using Codice.Client.Commands.Mount;
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class MountPoint : IEquatable<MountPoint>
    {
        public MountPoint(MountPointId id, RepositorySpec repSpec)
        {
            CmAssert.CheckForNullParams(id, repSpec);
            Id = id;
            RepSpec = repSpec;
        }

        public static MountPoint BuildWorkspaceRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPoint(
                    MountPointId.WORKSPACE_ROOT,
                    repSpec);
        }

        public static MountPoint BuildNotLoadedRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPoint(
                    MountPointId.NOT_LOADED_ROOT,
                    repSpec);
        }

        public bool IsNotLoadedRoot { get { return Id.IsNotLoadedRoot; } }

        /// <summary>
        /// A non-MountPoint object becomes null through the as cast and compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as MountPoint);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// The repository spec is ignored here, in step with GetHashCode.
        /// </summary>
        public bool Equals(MountPoint other)
        {
            if (other == null)
                return false;

            return Id.Equals(other.Id);
        }

        public readonly MountPointId Id;
        public readonly RepositorySpec RepSpec;
    }
}
