/*
 * Compares a file's stored format version with the version this server supports, and throws when
 * they differ after logging both numbers. An older file leads to the message about a failed
 * upgrade. For a newer file, the message depends on whether the server runs multi-instance.
 */
using System;

using Codice.LogWrapper;

namespace DatalayerFs
{
    public static class CheckFileVersion
    {
        public const string OLDER_VERSION_ERROR_FORMAT =
            "The content of '{0}' was not upgraded to the server version " +
            "(check the log for further info about the upgrade process). " +
            "You can restart the server to retry the upgrade. If the problem persists, " +
            "please contact support@vendor.example for assistance.";

        public const string NEWER_VERSION_MULTI_INSTANCE_SERVER_ERROR =
            "The server is upgrading to a new version and this " +
            "operation cannot be attended by the current instance. Please wait a few minutes and " +
            "retry the operation when the upgrade of the server is finished.";

        public const string NEWER_VERSION_STANDARD_SERVER_ERROR_FORMAT =
            "The file '{0}' is using a newer format version than the supported by the " +
            "server, probably the backend has been used by a newer server version. " +
            "Please update your server version.";

        /// <summary>
        /// Equal versions return silently. A file at version 3 against a supported 4 throws the
        /// older-version message. A file at 5 against 4 throws the generic multi-instance message
        /// when bIsMultiInstance is set, and the file-specific message otherwise. Every mismatch
        /// ends in System.Exception.
        /// </summary>
        public static void Check(
            string filePath, short fileVersion, short supportedVersion, bool bIsMultiInstance)
        {
            if (fileVersion == supportedVersion)
                return;

            if (fileVersion < supportedVersion)
            {
                mLog.ErrorFormat(
                    "The file '{0}' is using an old format version. " +
                    "It is on version {1} but the version {2} is needed.",
                    filePath, fileVersion, supportedVersion);

                throw new Exception(
                    string.Format(OLDER_VERSION_ERROR_FORMAT, filePath));
            }

            mLog.ErrorFormat(
                "The file '{0}' is using a newer format version than the supported version by the server. " +
                "It is on version {1} but the version {2} is needed.",
                filePath, fileVersion, supportedVersion);

            if (bIsMultiInstance)
                throw new Exception(NEWER_VERSION_MULTI_INSTANCE_SERVER_ERROR);

            throw new Exception(
                string.Format(NEWER_VERSION_STANDARD_SERVER_ERROR_FORMAT, filePath));
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
