using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// <see cref="CmException"/> derived for the "CmConflictCannotBeResolvedException" exception.
    /// </summary>
    [Serializable]
    public class CmConflictCannotBeResolvedException : CmException
    {
        /// <summary>
        /// The inner exception carries the apply error and the conflict is stored as the first
        /// exception argument, which the Conflict property reads back.
        /// </summary>
        public CmConflictCannotBeResolvedException(Exception innerException, Codice.CM.Common.Merge.DirectoryConflict conflict)
            : base(innerException, "CONFLICT_CANNOT_BE_APPLIED", conflict)
        {
        }

        /// <summary>
        /// Class constructor using exception serialization info and an exception context.
        /// </summary>
        /// <param name="info">Exception info to be used in the new instance creation.</param>
        /// <param name="context"> Exception context to be used in the new instance creation.</param>
        public CmConflictCannotBeResolvedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets the error that causes the file aply errors due to conflicts.
        /// </summary>
        public Exception Error
        {
            // Same object as InnerException; may be null when none was given.
            get { return InnerException; }
        }

        /// <summary>
        /// Gets the conflict that cannot be resolved.
        /// </summary>
        public Codice.CM.Common.Merge.DirectoryConflict Conflict
        {
            // Casts the first stored argument; an instance built with other arguments would fail
            // here.
            get { return (Codice.CM.Common.Merge.DirectoryConflict)mExceptionArgs[0]; }
        }

        /// <summary>
        /// Replaces the stored arguments for message formatting with the inner error text only, so
        /// the conflict object is not formatted into the message.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            object[] exceptionArguments = new object[1];
            // An empty string stands in when there is no inner exception, so the format always
            // gets one argument.
            exceptionArguments[0] =
                (InnerException == null ? string.Empty : InnerException.Message);
            return exceptionArguments;
        }
    }

    /// <summary>
    /// <see cref="CmException"/> derived for the "CmServerCertificateException" exception.
    /// </summary>
    [Serializable]
    public class CmServerCertificateException : CmException
    {
        /// <summary>
        /// Argument order matters: index 0 is the certificate and index 1 the message, matching the
        /// constructor call.
        /// </summary>
        public PlasticCertInfo Certificate
        {
            get { return (PlasticCertInfo)mExceptionArgs[0]; }
        }

        public string AuthExceptionMessage
        {
            get { return (string)mExceptionArgs[1]; }
        }

        /// <summary>
        /// The empty string is the message key passed to the base; the certificate and message
        /// travel as exception arguments.
        /// </summary>
        public CmServerCertificateException(PlasticCertInfo cert, string msg)
            : base("", cert, msg)
        {
        }

        public CmServerCertificateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Raised with the organization name as its only exception argument.
    /// </summary>
    [Serializable]
    public class CmOrganizationMigratedException : CmException
    {
        public string Organization
        {
            get { return (string)mExceptionArgs[0]; }
        }

        public CmOrganizationMigratedException(string organization)
            : base("", organization)
        {
        }

        public CmOrganizationMigratedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
