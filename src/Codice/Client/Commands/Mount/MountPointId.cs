/*
 * Identifies a mount point by a Guid and the chain of parent mount points above it. The two shared
 * root instances, WORKSPACE_ROOT and NOT_LOADED_ROOT, have no parent. BuildForXlink hangs a new id
 * under an existing parent, and BuildRootFromSerialization maps a stored root Guid back to the
 * matching shared instance. Equality compares the ids along the whole parent chain, while the hash
 * uses only the node's own id, so equal chains always hash alike.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Commands.Mount
{
    public class MountPointId : IEquatable<MountPointId>
    {
        public bool IsWorkspaceRoot
        {
            // Compares by reference, which holds for deserialized roots because
            // BuildRootFromSerialization returns the shared instance rather than a new object.
            get { return this == WORKSPACE_ROOT; }
        }

        public bool IsNotLoadedRoot
        {
            get { return this == NOT_LOADED_ROOT; }
        }

        public bool IsRoot
        {
            get { return mParent == null; }
        }

        public MountPointId Parent
        {
            get { return mParent; }
        }

        public Guid Id
        {
            get { return mId; }
        }

        public static MountPointId BuildForXlink(
            Guid xlinkId, MountPointId parentMountId)
        {
            CmAssert.CheckForNullParam(parentMountId);

            return new MountPointId(xlinkId, parentMountId);
        }

        /// <summary>
        /// Only the two root ids are accepted; any other Guid throws NotSupportedException.
        /// </summary>
        public static MountPointId BuildRootFromSerialization(Guid rootId)
        {
            if (IsWorkspaceRootId(rootId))
                return WORKSPACE_ROOT;

            if (IsNotLoadedRootId(rootId))
                return NOT_LOADED_ROOT;

            throw new NotSupportedException(string.Format(
                "The root mount {0} is not supported.", rootId));
        }

        /// <summary>
        /// Follows the parent links to the top and tests that node against WORKSPACE_ROOT, so an id
        /// nested at any depth under the workspace root gives true.
        /// </summary>
        public bool IsOnWorkspace()
        {
            MountPointId mountPoint = this;

            while (mountPoint.Parent != null)
                mountPoint = mountPoint.Parent;

            return mountPoint.IsWorkspaceRoot;
        }

        MountPointId(Guid id, MountPointId parent)
        {
            mId = id;
            mParent = parent;
        }

        public override int GetHashCode()
        {
            return mId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountPointId);
        }

        /// <summary>
        /// Recursive: the ids must match at every level and both chains must end at a parentless
        /// node at the same depth.
        /// </summary>
        public bool Equals(MountPointId other)
        {
            if (other == null)
                return false;

            if (mId != other.mId)
                return false;

            if (mParent == null)
                return other.mParent == null;

            return mParent.Equals(other.mParent);
        }

        static bool IsWorkspaceRootId(Guid id)
        {
            return WORKSPACE_ROOT.Id == id;
        }

        static bool IsNotLoadedRootId(Guid id)
        {
            return NOT_LOADED_ROOT.Id == id;
        }

        readonly Guid mId;
        readonly MountPointId mParent;

        public static readonly MountPointId WORKSPACE_ROOT =
            new MountPointId(new Guid("56E62DD7-241F-41e9-8C6B-DD4CA4513E62"), null);

        public static readonly MountPointId NOT_LOADED_ROOT =
            new MountPointId(new Guid("9C348B6D-0324-448B-B939-E36B5C11A56F"), null);
    }
}
