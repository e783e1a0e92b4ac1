/*
 * Exceptions whose Message is a key turned into user text on demand. The key is looked up in
 * Localization and formatted with the exception's arguments; if that fails, a stored default
 * message is used, and then a fixed generic text. For serialization, the arguments are stored in
 * one object array with the default message appended behind a marker, so a receiver can split it
 * off again. Subclasses that keep their data in their own fields override GetExceptionArguments so
 * those fields are what gets stored, and rebuild them from mExceptionArgs when deserialized. Most
 * subclasses just fix the message key and the order of arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmException : Exception
    {
        /// <summary>
        /// For example, key "MERGE_NEEDED" with a localized pattern containing {0} and {1} is
        /// formatted with the source and destination changesets from GetExceptionArguments.
        /// mDefaultMessage is used only when no localized text is found.
        /// </summary>
        public override string Message
        {
            get
            {
                if (TryGetLocalizedMessageFromRightAssembly(
                    KeyMessage,
                    out string localizedMessage))
                {
                    return GetTextForLocalization(localizedMessage);
                }

                if (!string.IsNullOrEmpty(mDefaultMessage))
                    return mDefaultMessage;

                return "An error occurred processing the request. No more information is available. Please check the logs to get more information.";
            }
        }

        /// <summary>
        /// The raw message id given to the constructor, as held by Exception.Message.
        /// </summary>
        public string KeyMessage { get { return base.Message; } }

        public CmException(string messageId)
            : base(messageId)
        {
        }

        public CmException(string messageId, params object[] param)
            : base(messageId)
        {
            mExceptionArgs = param;
        }

        public CmException(Exception innerException, string messageId)
            : base(messageId, innerException)
        {
        }

        public CmException(Exception innerException, string messageId, params object[] param)
            : base(messageId, innerException)
        {
            mExceptionArgs = param;
        }

        /// <summary>
        /// Splits the stored array into the real arguments and the optional default message; see
        /// GetExceptionArgsFromSerializationArgs for the layout.
        /// </summary>
        public CmException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            object[] exceptionArgs = info.GetValue(EXCEPTION_ARGS_KEY, typeof(object[])) as object[];
            mExceptionArgs = GetExceptionArgsFromSerializationArgs(exceptionArgs);
            mDefaultMessage = GetDefaultMessageFromSerializationArgs(exceptionArgs);
        }

        public virtual object[] GetExceptionArguments()
        {
            return mExceptionArgs;
        }

        /// <summary>
        /// The layout is the arguments followed, when a default message can be produced, by the
        /// marker and the message. For example, arguments {"a", 5} with message "Text" give {"a",
        /// 5, marker, "Text"}. Calling this may fill mDefaultMessage through TryGetDefaultMessage,
        /// so the localized text is resolved on the sending side.
        /// </summary>
        public object[] GetExceptionArgsForSerialization()
        {
            List<object> serializationArgs = new List<object>();

            object[] exceptionArgs = GetExceptionArguments();
            if (exceptionArgs != null)
                serializationArgs.AddRange(exceptionArgs);

            string defaultMessage = TryGetDefaultMessage();
            if (!string.IsNullOrEmpty(defaultMessage))
            {
                serializationArgs.Add(DEFAULT_MESSAGE_SIGNATURE);
                serializationArgs.Add(defaultMessage);
            }

            return serializationArgs.ToArray();
        }

        /// <summary>
        /// Adds the combined array before the base data, and the deserializing constructor reads it
        /// back under the same key.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(
                EXCEPTION_ARGS_KEY, GetExceptionArgsForSerialization(), typeof(object[]));

            base.GetObjectData(info, context);
        }

        public void SetDefaultMessage(string defaultMessage)
        {
            mDefaultMessage = defaultMessage;
        }

        /// <summary>
        /// With arguments, string.Format fills the placeholders and throws FormatException if a
        /// placeholder index exceeds the arguments. With no arguments, the text is returned as is,
        /// braces included.
        /// </summary>
        protected string GetTextForLocalization(string localizedString)
        {
            object[] arguments = GetExceptionArguments();

            if (arguments != null)
                return string.Format(localizedString, arguments);

            return localizedString;
        }

        /// <summary>
        /// Looks up KeyMessage, which is also what every caller here passes as key. Being virtual,
        /// it lets a subclass take its texts from another source.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool TryGetLocalizedMessageFromRightAssembly(string key, out string message)
        {
            return Localization.TryGetString(KeyMessage, out message);
        }

        /// <summary>
        /// Caches the formatted localized text in mDefaultMessage. Any failure in the lookup or
        /// formatting yields null, so serialization still proceeds without a default message.
        /// </summary>
        string TryGetDefaultMessage()
        {
            if (!string.IsNullOrEmpty(mDefaultMessage))
                return mDefaultMessage;

            try
            {
                if (!TryGetLocalizedMessageFromRightAssembly(KeyMessage, out string localizedMessage))
                    return null;

                mDefaultMessage = GetTextForLocalization(localizedMessage);
                return mDefaultMessage;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Message keys whose texts name the object for the user.
        /// </summary>
        public static class UserReadableNames
        {
            public const string ObjectNotFoundById = "OBJECT_NOT_FOUND_BY_ID";
        }

        /// <summary>
        /// The SerializationInfo key shared by GetObjectData and the deserializing constructor.
        /// </summary>
        const string EXCEPTION_ARGS_KEY = "mExceptionArgs";
        protected object[] mExceptionArgs;
        protected string mDefaultMessage;

        #region default message

        /// <summary>
        /// Drops the trailing marker and message, so {"a", 5, marker, "Text"} becomes {"a", 5}.
        /// Arrays without the marker, including null, are returned unchanged. Array.Resize assigns
        /// a new array to the parameter, so the caller's array is not shortened.
        /// </summary>
        public static object[] GetExceptionArgsFromSerializationArgs(
            object[] serializationArgs)
        {
            if (!ContainsDefaultMessage(serializationArgs))
                return serializationArgs;

            Array.Resize(ref serializationArgs, serializationArgs.Length - 2);
            return serializationArgs;
        }

        /// <summary>
        /// Returns the last element when the marker sits right before it, and null otherwise or
        /// when that element is not a string.
        /// </summary>
        public static string GetDefaultMessageFromSerializationArgs(
            object[] serializationArgs)
        {
            if (!ContainsDefaultMessage(serializationArgs))
                return null;

            return serializationArgs[serializationArgs.Length - 1] as string;
        }

        // this method is used to detect whether a message serialization has been serialized
        // by an old assembly (serialization id does not exist)
        static bool ContainsDefaultMessage(object[] serializationArgs)
        {
            // Needs at least two elements so the second-to-last slot exists. A real argument equal
            // to the marker string in that slot would also be taken as the marker.
            return serializationArgs != null
                && serializationArgs.Length > 1
                && DEFAULT_MESSAGE_SIGNATURE.Equals(serializationArgs[serializationArgs.Length - 2]);
        }

        /// <summary>
        /// The marker is compared by value, so it must match on both the sending and the receiving
        /// side.
        /// </summary>
        const string DEFAULT_MESSAGE_SIGNATURE = "C3F75571-5A41-4B99-B42E-ABDEF5136516";

        #endregion
    }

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

    /// <summary>
    /// The three arguments are kept in constructor order and the properties read them back by
    /// index, so that order must not change.
    /// </summary>
    [Serializable]
    public class CmItemLoadedTwiceOnTreeException : CmException
    {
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

    /// <summary>
    /// Uses the same indexed layout: revision id, changeset id, then the two paths. The casts to
    /// long expect the stored values to still be boxed longs.
    /// </summary>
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

    /// <summary>
    /// Keeps the permission, description and repository id in fields. GetExceptionArguments exposes
    /// them in that order, which is also the order the deserializing constructor reads them back
    /// from mExceptionArgs.
    /// </summary>
    [Serializable]
    public class CmSecurityAclException : CmSecurityException
    {
        protected string mSotDescription = null;
        protected string mPermission = null;
        protected RepId mRepId;

        public CmSecurityAclException(
            string messageId, string permission, string sotDescription, RepId repId)
            : base(messageId)
        {
            mPermission = permission;
            mSotDescription = sotDescription;
            mRepId = repId;
        }

        /// <summary>
        /// Each field is restored only if the array is long enough, so a shorter array leaves the
        /// remaining fields null or default.
        /// </summary>
        public CmSecurityAclException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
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
        /// Replaces the base arguments entirely, so these three values are what Message formats and
        /// what gets serialized.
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

    /// <summary>
    /// The path is stored as the description, so it fills slot 1 of the message arguments.
    /// </summary>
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

    /// <summary>
    /// The repository name fills the description slot, which is slot 1 of the message arguments.
    /// </summary>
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

    /// <summary>
    /// The message-id constructor passes no arguments, yet GetExceptionArguments still returns both
    /// modes, which then hold the enum's zero value.
    /// </summary>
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

    /// <summary>
    /// The changesets are kept as strings in fields and exposed only through GetExceptionArguments.
    /// A deserialized instance restores each one only if it is present in the array.
    /// </summary>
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

    /// <summary>
    /// The checkouts travel in their own "CoData" entry besides the argument array, so the list and
    /// its items must be serializable.
    /// </summary>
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

    /// <summary>
    /// Base of the authentication failures below; each subclass fixes its message key and passes
    /// its arguments straight through.
    /// </summary>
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
