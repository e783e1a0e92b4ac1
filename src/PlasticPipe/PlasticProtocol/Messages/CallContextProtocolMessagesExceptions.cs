/*
 * Exceptions raised when a call context message, or a single change inside one, arrives with a
 * version byte this side cannot read. Each one records the unsupported version together with
 * minimum and maximum bounds. The change exception also records which kind of change failed. Its
 * static Get lets a caller pick the exception for one kind out of a collected list.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextMessageVersionNotSupportedException : Exception
    {
        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;

        public CmCallContextMessageVersionNotSupportedException(
                byte minVersionSupported,
                byte maxVersionSupported,
                byte versionNotSupported)
        {
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }
    }

    public class CmCallContextChangeVersionNotSupportedException : Exception
    {
        public ChangeInCallContext Type;
        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;

        public CmCallContextChangeVersionNotSupportedException(
                ChangeInCallContext type,
                byte minVersionSupported,
                byte maxVersionSupported,
                byte versionNotSupported)
        {
            Type = type;
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }

        /// <summary>
        /// Returns the first exception in the list whose Type matches, or null when none does; a
        /// null list throws from the foreach. For example, a list holding CredentialsChanged and
        /// then SecurityCtxChanged entries, asked for SecurityCtxChanged, returns the second entry.
        /// </summary>
        public static CmCallContextChangeVersionNotSupportedException Get(
            ChangeInCallContext type,
            List<CmCallContextChangeVersionNotSupportedException> exceptions)
        {
            foreach (CmCallContextChangeVersionNotSupportedException ex in exceptions)
            {
                if (ex.Type == type)
                    return ex;
            }

            return null;
        }
    }
}
