/*
 * Defines the client-side exception family: a base that looks up its message text through
 * Localization by its own message key, and subclasses that fix a key and carry the values that
 * message needs. Subclasses that override GetExceptionArguments build the argument array from
 * their stored fields when it is requested, so message formatting sees changeset IDs, mount paths
 * and repository specs in a fixed order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class CmClientException : CmException
    {
        public CmClientException(string messageId) : base(messageId)
        {
        }

        public CmClientException(string messageId, params object[] param) :
            base(messageId, param)
        {
        }

        public CmClientException(Exception innerException, string messageId) :
            base(innerException, messageId)
        {
        }

        public CmClientException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public CmClientException(Exception innerException, string messageId, params object[] param) :
            base(innerException, messageId, param)
        {
        }

        /// <summary>
        /// Ignores the key parameter and looks up this exception's own KeyMessage instead, passing
        /// the Localization result straight back. NoInlining stops the JIT from inlining this
        /// method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool TryGetLocalizedMessageFromRightAssembly(
            string key, out string message)
        {
            return Localization.TryGetString(this.KeyMessage, out message);
        }
    }

    /// <summary>
    /// Raised with key CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES and no arguments.
    /// </summary>
    public class CannotUpdateWithPendingChangesException : CmClientException
    {
        public CannotUpdateWithPendingChangesException() :
            base("CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES")
        {
        }
    }

    /// <summary>
    /// Raised with key MERGE_NEEDED. It keeps the source and destination changeset IDs and the
    /// mount, so callers can read them and the message can show them.
    /// </summary>
    public class CmClientMergeNeededException : CmClientException
    {
        long mSrcCsetId;
        long mDstCsetId;
        Commands.MountPointWithPath mMount;

        public CmClientMergeNeededException(
            Exception innerException, 
            long srcCsetId, 
            long dstCsetId,
            Commands.MountPointWithPath mount) :
            base(innerException, "MERGE_NEEDED")
        {
            mSrcCsetId = srcCsetId;
            mDstCsetId = dstCsetId;
            mMount = mount;
        }

        public Commands.MountPointWithPath Mount { get { return mMount; } }
        public long SrcCset { get { return mSrcCsetId; } }
        public long DstCset { get { return mDstCsetId; } }

        /// <summary>
        /// Argument order is source changeset, destination changeset, repository name, server,
        /// mount path. For example 10, 12, repository code on server main mounted at "/" give {10,
        /// 12, "code", "main", "/"}. mMount is dereferenced here, so it must be non-null by the
        /// time the arguments are read.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            return new object[] { mSrcCsetId, mDstCsetId, 
                mMount.RepSpec.Name, mMount.RepSpec.Server, mMount.MountPath };
        }
    }

    /// <summary>
    /// Adds the merge source and merge result to the merge-needed data. The message key and the
    /// arguments are inherited unchanged.
    /// </summary>
    public class CmClientUpdateMergeNeededException : CmClientMergeNeededException
    {
        public CmClientUpdateMergeNeededException(
            Exception innerException,
            long srcCsetId,
            long dstCsetId,
            Commands.MountPointWithPath mount,
            MergeSource mergeSource,
            MergeResult mergeResult) :
            base(innerException, srcCsetId, dstCsetId, mount)
        {
            mMergeSource = mergeSource;
            mMergeResult = mergeResult;
        }

        public MergeSource MergeSource { get { return mMergeSource; } }
        public MergeResult MergeResult { get { return mMergeResult; } }

        MergeSource mMergeSource;
        MergeResult mMergeResult;
    }

    /// <summary>
    /// Raised with key NO_CONTENT_TO_COMPARE and no arguments.
    /// </summary>
    public class CmNoContentToCompareException : CmClientException
    {
        public CmNoContentToCompareException() :
            base("NO_CONTENT_TO_COMPARE")
        {
        }
    }

    /// <summary>
    /// Takes any message key and no arguments.
    /// </summary>
    public class PendingChangesException : CmClientException
    {
        public PendingChangesException(string messageId) : base(messageId)
        {
        }
    }

    /// <summary>
    /// Passes any message key and its arguments through to the base unchanged.
    /// </summary>
    public class IncorrectSelectorException : CmClientException
    {
        public IncorrectSelectorException(string messageId, params object[] args) :
            base(messageId, args)
        {
        }
    }

    /// <summary>
    /// Raised with key REPOSITORY_LOADED_TWICE_ON_WK for two mounts of the same repository.
    /// </summary>
    public class RepositoryLoadedTwiceException : CmClientException
    {
        Commands.MountPointWithPath mMount1;
        Commands.MountPointWithPath mMount2;

        public RepositoryLoadedTwiceException(
            Commands.MountPointWithPath mount1,
            Commands.MountPointWithPath mount2) :
            base("REPOSITORY_LOADED_TWICE_ON_WK")
        {
            mMount1 = mount1;
            mMount2 = mount2;
        }

        public override object[] GetExceptionArguments()
        {
            // Arguments are the first mount's repository spec, then both mount paths. Both mounts
            // must therefore be non-null.
            return new object[] { mMount1.RepSpec, mMount1.MountPath, mMount2.MountPath };
        }
    }

    public class InvalidMountPointException : CmClientException
    {
        Commands.MountPointWithPath mMount;
        WorkspaceInfo mWkInfo;

        public InvalidMountPointException(
            Commands.MountPointWithPath mount,
            WorkspaceInfo wkInfo) :
            base("INVALID_MOUNT_POINT")
        {
            mMount = mount;
            mWkInfo = wkInfo;
        }

        public override object[] GetExceptionArguments()
        {
            // Arguments are the mount path, the repository spec, then the workspace client path.
            // Both stored objects are dereferenced here.
            return new object[] { mMount.MountPath, mMount.RepSpec, mWkInfo.ClientPath };
        }
    }

    /// <summary>
    /// Raised with key REP_CANNOT_BE_LOADED_INSIDE_ITSELF. It keeps the repository spec, the new
    /// path and the parent path, exposed both as properties and as message arguments in that order.
    /// </summary>
    public class RepositoryLoadedInsideItselfException : CmClientException
    {
        public RepositoryLoadedInsideItselfException(
            RepositorySpec repSpec,
            string newCmPath,
            string parentLoadedCmPath) :
            base("REP_CANNOT_BE_LOADED_INSIDE_ITSELF")
        {
            mRepSpec = repSpec;
            mNewCmPath = newCmPath;
            mParentLoadedCmPath = parentLoadedCmPath;
        }

        public RepositorySpec RepSpec { get { return mRepSpec; } }
        public string NewCmPath { get { return mNewCmPath; } }
        public string ParentLoadedCmPath { get { return mParentLoadedCmPath; } }

        public override object[] GetExceptionArguments()
        {
            return new object[] { mRepSpec, mNewCmPath, mParentLoadedCmPath };
        }

        RepositorySpec mRepSpec;
        string mNewCmPath;
        string mParentLoadedCmPath;
    }

    /// <summary>
    /// The constructors are private, so instances come only from the two Build factories.
    /// </summary>
    public class UpdateMergeNeededException : CmClientException
    {
        /// <summary>
        /// Uses any given message key, with no arguments.
        /// </summary>
        public static UpdateMergeNeededException Build(string exceptionKey)
        {
            return new UpdateMergeNeededException(exceptionKey);
        }

        /// <summary>
        /// Uses the key UPDATE_MERGE_NEEDED with the source changeset ID as its single argument.
        /// </summary>
        public static UpdateMergeNeededException Build(long srcCsetId)
        {
            return new UpdateMergeNeededException(
                "UPDATE_MERGE_NEEDED", srcCsetId);
        }

        UpdateMergeNeededException(string exceptionKey, long srcCsetId) :
            base(exceptionKey, srcCsetId)
        {
        }

        UpdateMergeNeededException(string exceptionKey) :
            base(exceptionKey)
        {
        }
    }
}
