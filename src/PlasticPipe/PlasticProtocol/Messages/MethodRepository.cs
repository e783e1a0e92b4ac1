/*
 * Defines the request and response messages for repository operations, each a plain set of public
 * fields with a Serialize and Deserialize pair. Every message writes its Version through
 * MethodVersion first and then its fields in a fixed order, and Deserialize reads them back in
 * that same order. Adding or reordering a field on one side only misaligns every later read.
 * Simple values go straight through the writer, while RepIds, GUIDs and info objects are handed to
 * shared serialization helpers. Most messages leave Version at 0; CheckRepositoryExistsMessage and
 * SEIDWorkingModeResponseMessage start it at 1 and read it back with the version-one helper.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request carrying only a repository name, written as one string after the version byte.
    /// </summary>
    public class CreateRepositoryMessage : INetworkMessage
    {
        public byte Version;

        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepName = reader.ReadString();
        }
    }

    /// <summary>
    /// RepositoryDb is written before RepName and must be read back in that order: both are
    /// strings, so a swap would not fail but would silently exchange their values.
    /// </summary>
    public class AddRepositoryMessage : INetworkMessage
    {
        public byte Version;

        public string RepositoryDb;
        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(RepositoryDb);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepositoryDb = reader.ReadString();
            RepName = reader.ReadString();
        }
    }

    /// <summary>
    /// Request that names the repository only by its RepId, whose byte layout is left to
    /// SerializedObjectManager.
    /// </summary>
    public class DeleteRepositoryMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    /// <summary>
    /// RepId is written before NewName, so the reader must consume the whole RepId encoding before
    /// it reaches the string.
    /// </summary>
    public class RenameRepositoryMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            NewName = reader.ReadString();
        }
    }

    public class CheckRepositoryExistsMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1, unlike most messages here, to match the version-one helper that Deserialize
        /// uses to read it back.
        /// </summary>
        public byte Version = 1;

        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepName = reader.ReadString();
        }
    }

    /// <summary>
    /// Looks a repository up by name; the next message has the same version-then-key layout but
    /// carries a RepId instead.
    /// </summary>
    public class GetRepositoryInfoByNameMessage : INetworkMessage
    {
        public byte Version;

        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepName = reader.ReadString();
        }
    }

    public class GetRepositoryInfoByRepIdMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    /// <summary>
    /// Commit and rollback requests share an identical layout of version byte plus transaction
    /// GUID, so the bytes alone do not tell them apart.
    /// </summary>
    public class RepCommitTransactionMessage : INetworkMessage
    {
        public byte Version;

        public System.Guid TrId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(TrId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            TrId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    public class RepRollbackTransactionMessage : INetworkMessage
    {
        public byte Version;

        public System.Guid TrId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(TrId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            TrId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    /// <summary>
    /// Same layout as DeleteRepositoryMessage: the version byte followed by the RepId.
    /// </summary>
    public class CheckRepositoryDbMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    /// <summary>
    /// Same layout as CreateRepositoryMessage: the version byte followed by one name string.
    /// </summary>
    public class CheckConnectionToRepositoryMessage : INetworkMessage
    {
        public byte Version;

        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepName = reader.ReadString();
        }
    }

    public class RepositoryInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public RepositoryInfo RepInfo;

        public System.Exception Exception;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The RepositoryInfo layout belongs to ObjectSerialization, and Deserialize calls its
            // matching read method so both sides stay in step.
            Serialization.ObjectSerialization.
                SerializeRepositoryInfo(RepInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepInfo = Serialization.ObjectSerialization.
                DeserializeRepositoryInfo(reader);
        }
    }

    public class RepositoryServerInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public RepositoryServerInfo RepServerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.ObjectSerialization.
                SerializeRepositoryServerInfo(RepServerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepServerInfo = Serialization.ObjectSerialization.
                DeserializeRepositoryServerInfo(reader);
        }
    }

    /// <summary>
    /// Sends a list of error strings as a 32-bit count followed by that many strings.
    /// </summary>
    public class DbErrorListResponseMessage : INetworkMessage
    {
        public byte Version;

        public System.Collections.IList ErrorList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The count goes first so Deserialize knows how many strings follow; a null ErrorList
            // throws here, after the version has already been written.
            writer.WriteInt32(ErrorList.Count);

            // foreach casts each element of the untyped list to string, so a non-string entry
            // throws InvalidCastException partway through writing.
            foreach (string message in ErrorList)
            {
                writer.WriteString(message);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int messagesCount = reader.ReadInt32();

            // A fresh ArrayList is assigned before the count is checked, so a zero count yields an
            // empty list rather than null.
            ErrorList = new System.Collections.ArrayList();

            if (messagesCount == 0)
                return;

            for (int i = 0; i < messagesCount; i++)
            {
                ErrorList.Add(reader.ReadString());
            }
        }
    }

    public class RepositoryListInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public RepositoryInfo[] RepInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The whole array, including its length, is encoded by
            // RepositoryHandlerMessagesSerialization, whose read method Deserialize mirrors.
            Serialization.RepositoryHandlerMessagesSerialization.
                SerializeRepositoryInfoArray(RepInfoArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepInfoArray = Serialization.RepositoryHandlerMessagesSerialization.
                DeserializeRepositoryInfoArray(reader);
        }
    }

    public class SEIDWorkingModeResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        public SEIDWorkingMode SEIDWorkingMode;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The mode is sent as a single byte after the version byte.
            writer.WriteByte((byte)SEIDWorkingMode);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            // C# accepts any byte in this cast, so a mode value this side does not know arrives as
            // an undefined enum value rather than as an error.
            SEIDWorkingMode = (SEIDWorkingMode)reader.ReadByte();
        }
    }
}
