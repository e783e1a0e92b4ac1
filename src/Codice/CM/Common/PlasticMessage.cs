using System;
using System.Runtime.CompilerServices;

namespace Codice.CM.Common
{
    /// <summary>
    /// Encapsulates a localizable message
    /// </summary>
    [Serializable]
    public class PlasticMessage
    {
        /// <summary>
        /// Create a PlasticMessage
        /// </summary>
        /// <param name="key">Localization key</param>
        /// <param name="args">Arguments that could be used to build the message</param>
        public PlasticMessage(string key, params string[] args)
        {
            mKey = key;
            mMsgArgs = args;
        }

        public string Message { get { return GetLocalizedMessage(mKey, mMsgArgs); } }

        public string GetKey()
        {
            return mKey;
        }
        public string[] GetMsgArgs()
        {
            return mMsgArgs;
        }

        /// <summary>
        /// No inlining keeps this method as its own frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string GetLocalizedMessage(
            string msgKey, string[] msgArgs)
        {
            // The key is localized first, and the result is then used as the format string.
            string localizedMsgKey = Localization.GetString(msgKey);

            // With no arguments the localized text is returned without formatting, so braces in it
            // are left as they are.
            if (msgArgs == null || msgArgs.Length == 0)
                return localizedMsgKey;

            // The arguments fill {0}, {1} and so on; a placeholder past the number of arguments
            // throws FormatException.
            return string.Format(localizedMsgKey, msgArgs);
        }

        string mKey = string.Empty;
        string[] mMsgArgs;
    }
}
