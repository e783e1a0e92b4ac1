using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmSecurityException : CmException
    {
        public CmSecurityException(string messageId)
            : base(messageId)
        {
        }

        public CmSecurityException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmBeforeTriggerException : CmException
    {
        public CmBeforeTriggerException(string messageId)
            : base(messageId)
        {
        }

        public CmBeforeTriggerException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmBeforeTriggerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmAfterTriggerException : CmException
    {
        public CmAfterTriggerException(string messageId)
            : base(messageId)
        {
        }

        public CmAfterTriggerException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmAfterTriggerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmItemLoadedTwiceOnTreeException : CmException
    {
        /// <summary>
        /// The positions of these arguments follow the base constructor call below. Reordering that
        /// call breaks these getters.
        /// </summary>
        public object ItemId
        {
            get { return mExceptionArgs[0]; }
        }
        public string PathInConflict1
        {
            get { return (string)mExceptionArgs[1]; }
        }
        public string PathInConflict2
        {
            get { return (string)mExceptionArgs[2]; }
        }

        public CmItemLoadedTwiceOnTreeException(
            object itemId, string path1, string path2)
            : base(
                "ITEM_LOADED_TWICE_ON_TREE",
                itemId, path1, path2)
        {
        }

        public CmItemLoadedTwiceOnTreeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmRevisionLoadedTwiceOnTreeException : CmException
    {
        public long RevId
        {
            get { return (long)mExceptionArgs[0]; }
        }
        public long ChangesetId
        {
            get { return (long)mExceptionArgs[1]; }
        }

        public string PathInConflict1
        {
            get { return (string)mExceptionArgs[2]; }
        }
        public string PathInConflict2
        {
            get { return (string)mExceptionArgs[3]; }
        }

        public CmRevisionLoadedTwiceOnTreeException(
            long revId, long csetId, string path1, string path2)
            : base(
                "REVISION_LOADED_TWICE_ON_TREE",
                revId, csetId, path1, path2)
        {
        }

        public CmRevisionLoadedTwiceOnTreeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    [Serializable]
    public class CmSecurityAclException : CmSecurityException
    {
        protected string mSotDescription = null;
        protected string mPermission = null;
        protected RepId mRepId = null;

        public CmSecurityAclException(
            string messageId, string permission, string sotDescription, RepId repId)
            : base(messageId)
        {
            mPermission = permission;
            mSotDescription = sotDescription;
            mRepId = repId;
        }

        /// <summary>
        /// Arguments are restored by position in the order GetExceptionArguments writes them.
        /// Shorter arrays leave fields null.
        /// </summary>
        public CmSecurityAclException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // mExceptionArgs is null if nothing was serialized, and Length would then throw.
            if (mExceptionArgs.Length >= 1)
                mPermission = (string)mExceptionArgs[0];
            if (mExceptionArgs.Length >= 2)
                mSotDescription = (string)mExceptionArgs[1];
            if (mExceptionArgs.Length >= 3)
                mRepId = (RepId)mExceptionArgs[2];
        }

        public string SOTDescription    { get { return mSotDescription; } }
        public string Permissions       { get { return mPermission; } }
        public RepId RepId              { get { return mRepId; } }

        /// <summary>
        /// Overridden so both serialization and message formatting see permission, description and
        /// repository in positions 0 to 2.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            object[] arguments = new object[3];
            arguments[0] = mPermission;
            arguments[1] = mSotDescription;
            arguments[2] = mRepId;
            return arguments;
        }
    }

    [Serializable]
    public class CmPathSecurityException : CmSecurityAclException
    {
        public CmPathSecurityException(string perms, string path, RepId repId)
            : base("SECURITY_NO_PERM_FOR_PATH_OPERATION", perms, path, repId)
        {
        }

        public CmPathSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    [Serializable]
    public class CmRepoSecurityException : CmSecurityAclException
    {
        public CmRepoSecurityException(string perms, string repositoryName, RepId repId)
            : base("SECURITY_NO_PERM_FOR_REPO_OPERATION", perms, repositoryName, repId)
        {
        }

        public CmRepoSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }

    [Serializable]
    public class CmAuthenticationMismatchException : CmAuthenticationException
    {
        public SEIDWorkingMode ClientWorkingMode { get { return mClient; } }
        public SEIDWorkingMode ServerWorkingMode { get { return mServer; } }

        public CmAuthenticationMismatchException(string messageId)
            : base(messageId)
        {
        }

        public CmAuthenticationMismatchException(
            SEIDWorkingMode clientWorkingMode, SEIDWorkingMode serverWorkingMode)
            : base("INCOMPATIBLE_AUTH_MODES")
        {
            mClient = clientWorkingMode;
            mServer = serverWorkingMode;
        }

        /// <summary>
        /// The working modes are read back by position: client at 0, server at 1.
        /// </summary>
        public CmAuthenticationMismatchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (mExceptionArgs.Length >= 1)
                mClient = (SEIDWorkingMode)mExceptionArgs[0];
            if (mExceptionArgs.Length >= 2)
                mServer = (SEIDWorkingMode)mExceptionArgs[1];
        }

        public override object[] GetExceptionArguments()
        {
            return new object[] { mClient, mServer, };
        }

        SEIDWorkingMode mClient;
        SEIDWorkingMode mServer;
    }

    [Serializable]
    public class CmMergeNeededException : CmException
    {
        public CmMergeNeededException(string srcChangeset, string dstChangeset)
            : base("MERGE_NEEDED")
        {
            mSrcChangeset = srcChangeset;
            mDstChangeset = dstChangeset;
        }

        public CmMergeNeededException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Source changeset at 0, destination at 1, matching GetExceptionArguments.
            mSrcChangeset = mExceptionArgs.Length >= 1 ? (string)mExceptionArgs[0] : null;
            mDstChangeset = mExceptionArgs.Length >= 2 ? (string)mExceptionArgs[1] : null;
        }

        public override object[] GetExceptionArguments()
        {
            return new object[] { mSrcChangeset, mDstChangeset, };
        }

        string mSrcChangeset;
        string mDstChangeset;
    }

    [Serializable]
    public class CmCheckoutExclusiveException : CmException
    {
        public CmCheckoutExclusiveException(string msg, IList checkouts)
            : base(msg)
        {
            mCheckouts = checkouts;
        }

        public CmCheckoutExclusiveException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The checkout list travels under its own key, apart from the message arguments.
            mCheckouts = info.GetValue(
                "CoData", typeof(IList)) as IList;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("CoData", mCheckouts, typeof(IList));
            base.GetObjectData(info, context);
        }

        public IList GetRevisionCheckouts()
        {
            return mCheckouts;
        }

        IList mCheckouts = null;
    }

    [Serializable]
    public class CmAuthenticationException : CmException
    {
        public CmAuthenticationException(string message, params object[] param)
            : base(message, param)
        {
        }

        public CmAuthenticationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmUserUnknownException : CmAuthenticationException
    {
        public CmUserUnknownException(params object[] param)
            : base("SECURITY_USER_UNKNOWN", param)
        {
        }

        public CmUserUnknownException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmInvalidPasswordException : CmAuthenticationException
    {
        public CmInvalidPasswordException(params object[] param)
            : base("SECURITY_INVALID_PASSWORD", param)
        {
        }

        public CmInvalidPasswordException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmTokenExpiredException : CmAuthenticationException
    {
        public CmTokenExpiredException(params object[] param)
            : base("SECURITY_TOKEN_EXPIRED", param)
        {
        }

        public CmTokenExpiredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
