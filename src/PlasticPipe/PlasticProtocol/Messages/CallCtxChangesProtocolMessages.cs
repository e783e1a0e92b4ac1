/*
 * Three messages, each describing one change to the call context: the current transaction, the
 * security context or the user credentials. Each writes its own version byte first. On reading,
 * each checks that byte by hand and throws CmCallContextChangeVersionNotSupportedException, tagged
 * with its ChangeInCallContext kind, when the byte is newer than it accepts. All members are
 * explicit interface implementations, so callers set payloads and read the kind only through the
 * interfaces.
 */
using System;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextChangeInCurrentTransactionMessage :
        ITransactionCtxChange
    {
        /// <summary>
        /// Written as the leading byte. SetVersion can change it, but Deserialize accepts only 0.
        /// </summary>
        byte mVersion = 0; // SFormat version V0

        /// <summary>
        /// Stays empty until SetTransactionId or Deserialize fills it.
        /// </summary>
        Guid mTransactionId = Guid.Empty;

        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);

            // V0

            SerializedObjectManager.SerializeGUID(mTransactionId, writer);
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            // Read directly rather than through MethodVersion, so that the failure carries the
            // TransactionChanged kind that Get matches on.
            byte Version = reader.ReadByte();
            if (Version != 0)
            {
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.TransactionChanged, 0, 0, Version);
            }

            // V0 

            mTransactionId = SerializedObjectManager.DeserializeGUID(reader);
        }

        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.TransactionChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        Guid ITransactionCtxChange.GetTransactionId()
        {
            return mTransactionId;
        }

        void ITransactionCtxChange.SetTransactionId(Guid trId)
        {
            mTransactionId = trId;
        }
    }

    public class CmCallContextChangeInSecurityCtxMessage :
        ISecCtxChange
    {
        // V0

        byte mVersion = 0;

        /// <summary>
        /// Sent as a single byte, so SecurityContext values must fit in 0 to 255.
        /// </summary>
        CmCallContext.SecurityContext mSecurityCtx;

        // V1 

        string mImportAuthor = null;

        /// <summary>
        /// The import author is appended only when mVersion is exactly 1. At 0 the message ends
        /// after the security context byte.
        /// </summary>
        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);

            // V0 

            writer.WriteByte((byte)mSecurityCtx);

            // V1 

            if (mVersion == 1)
                writer.WriteString(mImportAuthor);
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte Version = reader.ReadByte();
            // Accepts versions 0 and 1. V1 adds the author after the context byte, so a V0 message
            // leaves mImportAuthor at its prior value, which is null on a new instance.
            if (Version > 1)
            {
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.SecurityCtxChanged, 0, 0, Version);
            }

            // V0

            mSecurityCtx = (CmCallContext.SecurityContext)reader.ReadByte();

            // V1 

            if (Version >= 1)
                mImportAuthor = reader.ReadString();
        }

        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.SecurityCtxChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        CmCallContext.SecurityContext ISecCtxChange.GetSecurityCtx()
        {
            return mSecurityCtx;
        }

        string ISecCtxChange.GetImportAuthor()
        {
            return mImportAuthor;
        }

        void ISecCtxChange.SetSecurityCtx(
            CmCallContext.SecurityContext ctx,
            string importAuthor)
        {
            mSecurityCtx = ctx;

            // A null or empty author leaves both mImportAuthor and mVersion untouched, so the
            // message stays at V0 unless an earlier call raised it. For example,
            // SetSecurityCtx(ctx, "x") sets version 1 and Serialize then appends "x". A later
            // SetSecurityCtx(ctx, "") changes only the context.
            if (string.IsNullOrEmpty(importAuthor))
                return;

            mImportAuthor = importAuthor;
            mVersion = 1;
        }
    }

    /// <summary>
    /// Internal, so outside this assembly it can only be used as an ICredsCtxChange, such as the
    /// one CallCtxMessageObjCreator returns.
    /// </summary>
    internal class CmCallContextChangeInCredentialsMessage :
        ICredsCtxChange
    {
        // V0

        byte mVersion = 0; // SFormat version V0

        Credentials mUserCredentials = null;

        void INetworkMessage.Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, mVersion);

            // SerializedSecurityObjectManager owns the credentials layout, and Deserialize reads
            // it back with the matching DeserializeCredentials.
            SerializedSecurityObjectManager.SerializeCredentials(
                mUserCredentials, writer);
        }

        void INetworkMessage.Deserialize(PlasticBinaryReader reader)
        {
            byte Version = reader.ReadByte();
            // Only V0 exists for this change; any other byte raises the exception tagged
            // CredentialsChanged.
            if (Version != 0)
            {
                throw new CmCallContextChangeVersionNotSupportedException(
                    ChangeInCallContext.CredentialsChanged, 0, 0, Version);
            }

            // V0 

            mUserCredentials =
                SerializedSecurityObjectManager.DeserializeCredentials(reader);
        }

        ChangeInCallContext ICtxChangeMsg.GetType()
        {
            return ChangeInCallContext.CredentialsChanged;
        }

        void ICtxChangeMsg.SetVersion(byte version)
        {
            mVersion = version;
        }

        Credentials ICredsCtxChange.GetUserCredentials()
        {
            return mUserCredentials;
        }

        void ICredsCtxChange.SetUserCredentials(Credentials creds)
        {
            mUserCredentials = creds;
        }
    }
}
