/*
 * Carries the caller's context with each request: credentials, organization, machine name,
 * security context, current transaction, client version values and, at V1, an import author.
 * Initialize fills the fields and picks the version, choosing V1 only when an import author is
 * given. Serialize then writes the V0 fields and adds the author at V1. Deserialize accepts V0 and
 * V1, reads the fields in the same order and stops after the version fields for V0. The fields are
 * reached through the ICmCallContextMessage interface, where some are read-only.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextMessage : ICmCallContextMessage
    {
        // V0 -> V0, V1

        string mMachineName = CmEnvironment.MachineName;

        /// <summary>
        /// Holds the implicit-transaction constant until Initialize, the CurrentTransaction setter
        /// or Deserialize replaces it.
        /// </summary>
        Guid mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;

        Credentials mUserCredentials;

        string mOrganization;

        CmCallContext.SecurityContext mSecurityCtx;

        /// <summary>
        /// The client version as text, sent beside the numeric mFullVersion; it starts as an empty
        /// string rather than null.
        /// </summary>
        string mVersion = string.Empty;

        short mFullVersion;

        // V1 -> V1

        string mImportAuthor;

        /// <summary>
        /// Either 0 or 1. Initialize sets it from whether an import author is present, and
        /// SetVersion can override it.
        /// </summary>
        byte mCallContextVersion = 0; // SFormat version V0

        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mCallContextVersion);

            // V0 

            SerializedSecurityObjectManager.SerializeCredentials(
                mUserCredentials, writer);

            // A null organization is sent as an empty string, so the receiver sees "" rather than
            // null.
            if (mOrganization != null)
                writer.WriteString(mOrganization);
            else
                writer.WriteString(string.Empty);

            writer.WriteString(mMachineName);

            writer.WriteByte((byte)mSecurityCtx);

            SerializedObjectManager.SerializeGUID(mCurrentTransaction, writer);

            writer.WriteString(mVersion);
            writer.WriteInt16(mFullVersion);

            // V1 

            if (mCallContextVersion == 1)
            {
                // At V1 a null author is written as an empty string, so the reader always finds a
                // string in this position.
                if (mImportAuthor == null)
                {
                    writer.WriteString(string.Empty);
                }
                else
                {
                    writer.WriteString(mImportAuthor);
                }
            }
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte Version = reader.ReadByte();
            // Only 0 and 1 pass; anything newer throws before any field is read, which leaves the
            // object unchanged.
            if (Version > 1)
            {
                throw new CmCallContextMessageVersionNotSupportedException(
                    0, 0, Version);
            }

            // V0

            mUserCredentials =
                SerializedSecurityObjectManager.DeserializeCredentials(reader);

            mOrganization = reader.ReadString();
            // Trimmed on arrival, so " team " becomes "team"; null or empty values stay as read.
            if (!string.IsNullOrEmpty(mOrganization))
                mOrganization = mOrganization.Trim();

            mMachineName = reader.ReadString();

            mSecurityCtx = (CmCallContext.SecurityContext)reader.ReadByte();

            mCurrentTransaction =
                SerializedObjectManager.DeserializeGUID(reader);

            mVersion = reader.ReadString();
            mFullVersion = reader.ReadInt16();

            // V0 messages end here, so mImportAuthor keeps its prior value, which is null on a new
            // instance.
            if (Version == 0)
                return;

            // V1 
            mImportAuthor = reader.ReadString();
        }

        void ICmCallContextMessage.SetVersion(byte version)
        {
            mCallContextVersion = version;
        }

        void ICmCallContextMessage.Initialize(
            Guid currentTransaction,
            string machineName,
            string organization,
            CmCallContext.SecurityContext securityCtx,
            Credentials userCredentials,
            string version,
            short fullVersion,
            string importAuthor)
        {
            mCurrentTransaction = currentTransaction;
            mMachineName = machineName;
            mOrganization = organization;
            mSecurityCtx = securityCtx;
            mUserCredentials = userCredentials;
            mVersion = version;
            mFullVersion = fullVersion;

            mImportAuthor = importAuthor;

            // A null or empty author forces V0 and a non-empty one forces V1, so an author set
            // through Initialize is never sent empty.
            if (String.IsNullOrEmpty(importAuthor))
            {
                mCallContextVersion = 0;
                return;
            }

            mCallContextVersion = 1;
        }

        Guid ICmCallContextMessage.CurrentTransaction
        {
            get { return mCurrentTransaction; }
            set { mCurrentTransaction = value; }
        }

        CmCallContext.SecurityContext ICmCallContextMessage.SecurityCtx
        {
            get { return mSecurityCtx; }
            set { mSecurityCtx = value; }
        }

        Credentials ICmCallContextMessage.UserCredentials
        {
            get { return mUserCredentials; }
            set { mUserCredentials = value; }
        }

        string ICmCallContextMessage.ImportAuthor
        {
            get { return mImportAuthor; }
            set { mImportAuthor = value; }
        }

        /// <summary>
        /// Read-only through the interface; only Initialize and Deserialize change it.
        /// </summary>
        string ICmCallContextMessage.Organization
        { get { return mOrganization; } }

        string ICmCallContextMessage.MachineName
        { get { return mMachineName; } }

        string ICmCallContextMessage.Version
        { get { return mVersion; } }

        short ICmCallContextMessage.FullVersion
        { get { return mFullVersion; } }
    }
}
