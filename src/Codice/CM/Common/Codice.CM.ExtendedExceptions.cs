using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// <see cref="System.ArgumentOutOfRangeException"/> derived for the extended exceptions.
    /// </summary>
    [Serializable]
    public class CmArgumentOutOfRangeException : ArgumentOutOfRangeException
    {
        /// <summary>
        /// Gets the exception message.
        /// </summary>
        public override string Message
        {
            // The base message is treated as a localization key and formatted with the stored
            // arguments on every read.
            get { return GetLocalizedMessage(base.Message, m_exceptionArguments); }
        }

        /// <summary>
        /// Gets the key message to localize.
        /// </summary>
        public string KeyMessage
        {
            // Exposes the unlocalized key, as passed to the base constructor.
            get { return base.Message; }
        }

        /// <summary>
        /// Inits the object.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        public CmArgumentOutOfRangeException(string paramName) :
            base(paramName)
        {
        }

        /// <summary>
        /// Inits the object with a message id.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="messageId">The exception details message id.</param>
        public CmArgumentOutOfRangeException(string paramName, string messageId) :
            base(paramName, messageId)
        {
        }


        /// <summary>
        /// Inits the object with a message id and an actual value.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="messageId">The exception details message id.</param>
        /// <param name="actualValue">The actual value.</param>
        public CmArgumentOutOfRangeException(string paramName, object actualValue, string messageId) :
            base(paramName, actualValue, messageId)
        {
        }

        /// <summary>
        /// Inits the object with an id and a list of arguments.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="actualValue">The actual value.</param>
        /// <param name="messageId">The exception details message id.</param>
        /// <param name="param">List of arguments</param>
        public CmArgumentOutOfRangeException(string paramName, object actualValue, string messageId, params object[] param) :
            base(paramName, actualValue, messageId)
        {
            // Only this constructor stores format arguments; the others leave them null, so the
            // message is the localized key unformatted.
            m_exceptionArguments = param;
        }

        /// <summary>
        /// Inits the object from serialized information.
        /// </summary>
        /// <param name="info">The serialized information.</param>
        /// <param name="context">Streaming context.</param>
        public CmArgumentOutOfRangeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Must use the same key name that GetObjectData writes, or the arguments are lost
            // across serialization.
            m_exceptionArguments = info.GetValue("m_exceptionArguments", typeof(object[])) as object[];
        }

        /// <summary>
        /// Method invoked to serialize exception information.
        /// </summary>
        /// <param name="info">The serialized information.</param>
        /// <param name="context">Streaming context.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Arguments are added before the base data so a deserialized copy formats its message
            // the same way.
            info.AddValue("m_exceptionArguments", m_exceptionArguments, typeof(object[]));
            base.GetObjectData(info, context);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static string GetLocalizedMessage(string keyMessage, object[] exceptionArguments)
        {
            String localMessage = Localization.GetString(keyMessage);

            // With no arguments the localized text is returned as is, so braces in it are not
            // parsed as format items.
            if (exceptionArguments == null || exceptionArguments.Length == 0)
                return localMessage;

            // Throws FormatException if the localized text references more arguments than were
            // supplied.
            return String.Format(localMessage,exceptionArguments);
        }

        protected object[] m_exceptionArguments;
    }
}
