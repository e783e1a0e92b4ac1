using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmException : Exception
    {
        /// <summary>
        /// Order: localized text from the key, formatted with the arguments; then the default
        /// message carried with the exception; then a fixed fallback text.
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
        /// The base message holds the message id, not readable text.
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
        /// The serialized arguments may end with a marker and a default message. These are split
        /// apart so the arguments match what the constructor received.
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
        /// Appends the marker and the resolved message so a receiver without this key's translation
        /// can still show readable text.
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
        /// string.Format throws if the localized text refers to more arguments than were supplied.
        /// </summary>
        protected string GetTextForLocalization(string localizedString)
        {
            object[] arguments = GetExceptionArguments();

            if (arguments != null)
                return string.Format(localizedString, arguments);

            return localizedString;
        }

        /// <summary>
        /// Not inlined, so overrides and the assembly lookup resolve in the right place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool TryGetLocalizedMessageFromRightAssembly(string key, out string message)
        {
            return Localization.TryGetString(KeyMessage, out message);
        }

        /// <summary>
        /// Resolves the localized text once and caches it in mDefaultMessage. Any failure gives
        /// null so that serialization still proceeds.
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

        const string EXCEPTION_ARGS_KEY = "mExceptionArgs";
        protected object[] mExceptionArgs;
        protected string mDefaultMessage;

        #region default message

        /// <summary>
        /// For example, [a, b, marker, "msg"] gives arguments [a, b] and default message "msg".
        /// Arrays without the marker are returned unchanged. The array passed in is resized in
        /// place.
        /// </summary>
        public static object[] GetExceptionArgsFromSerializationArgs(
            object[] serializationArgs)
        {
            if (!ContainsDefaultMessage(serializationArgs))
                return serializationArgs;

            Array.Resize(ref serializationArgs, serializationArgs.Length - 2);
            return serializationArgs;
        }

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
            return serializationArgs != null
                && serializationArgs.Length > 1
                && DEFAULT_MESSAGE_SIGNATURE.Equals(serializationArgs[serializationArgs.Length - 2]);
        }

        /// <summary>
        /// A fixed marker string. Changing it breaks reading exceptions written with the current
        /// value.
        /// </summary>
        const string DEFAULT_MESSAGE_SIGNATURE = "C3F75571-5A41-4B99-B42E-ABDEF5136516";

        #endregion
    }
}
