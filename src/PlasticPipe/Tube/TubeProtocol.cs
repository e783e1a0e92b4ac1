/*
 * Defines the tube wire messages as plain classes, each with a constant type code, public fields,
 * static builders and Write/Read methods. Write emits the type byte followed by the fields, while
 * Read starts at the fields. A receiver must therefore read the type byte first and choose the
 * packet class from it, as TubeDataConnection.PerformHandshake does. Request packets carry
 * strings; response packets carry a result byte plus an error text only on ERROR. Write and Read
 * of each class must keep the same field order.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    /// <summary>
    /// Asks the tube server for a control connection, sending the account's user name and password
    /// in that order after the type byte.
    /// </summary>
    class CreateControlConnPacket
    {
        /// <summary>
        /// The type code is used only by Write; Read never checks it, since the caller has already
        /// consumed it.
        /// </summary>
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_CONTROL_CONN;

        public string UserName;
        public string Password;

        public CreateControlConnPacket() { }

        public static CreateControlConnPacket Build(string userName, string password)
        {
            CreateControlConnPacket result = new CreateControlConnPacket();

            result.UserName = userName;
            result.Password = password;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(UserName);
            writer.WriteString(Password);
        }

        /// <summary>
        /// Reads the two strings in the order Write puts them; a stream that ends early makes
        /// ReadString throw.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            UserName = reader.ReadString();
            Password = reader.ReadString();
        }
    }

    /// <summary>
    /// Reply to a control-connection request. On success only the type and result bytes go on the
    /// wire; on failure the error text follows.
    /// </summary>
    class CreateControlConnResponsePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_CONTROL_CONN_RESP;

        public TubeResultStatus Result;
        /// <summary>
        /// On a freshly created instance this stays null unless the result is ERROR, both for built
        /// packets and for packets read from the wire.
        /// </summary>
        public string ErrorMsg = null;

        public CreateControlConnResponsePacket() { }

        /// <summary>
        /// Success replies leave ErrorMsg null, which Write never sends because it writes the text
        /// only for ERROR.
        /// </summary>
        public static CreateControlConnResponsePacket BuildSuccessfulResponsePacket()
        {
            CreateControlConnResponsePacket result = new CreateControlConnResponsePacket();

            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static CreateControlConnResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            CreateControlConnResponsePacket result = new CreateControlConnResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            // The enum is narrowed to one byte, so result values must fit in a byte for Read to
            // restore them.
            writer.WriteByte((byte)Result);


            // Example: BuildFailedResponsePacket("denied") writes the type byte, the ERROR byte
            // and then "denied", while a successful reply writes just the two bytes.
            if (Result.Equals(TubeResultStatus.ERROR))
            {
                writer.WriteString(ErrorMsg);
            }
        }

        public void Read(BinaryReader reader)
        {
            // Any result byte other than ERROR, including an unknown value, is taken as having no
            // error text.
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
            {
                ErrorMsg = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Requests a data connection, carrying the account's credentials plus UserToConnect, which
    /// TubeDataConnection fills with the Plastic server host.
    /// </summary>
    class CreateDataConnPacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_DATA_CONN;

        public string User;
        public string Password;
        public string UserToConnect;


        public CreateDataConnPacket() { }

        public static CreateDataConnPacket Build(string userName, string password, string userToConnect)
        {
            CreateDataConnPacket result = new CreateDataConnPacket();

            result.User = userName;
            result.Password = password;
            result.UserToConnect = userToConnect;
            return result;
        }

        /// <summary>
        /// Wire layout: the type byte, then User, Password and UserToConnect as three strings in
        /// that order.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(User);
            writer.WriteString(Password);
            writer.WriteString(UserToConnect);
        }

        public void Read(BinaryReader reader)
        {
            User = reader.ReadString();
            Password = reader.ReadString();
            UserToConnect = reader.ReadString();
        }
    }

    /// <summary>
    /// Carries only a connection Guid, sent in its string form.
    /// </summary>
    class ClientCreateDataConnPacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CLIENT_CREATE_DATA_CONN;

        public Guid ConnectionId;

        /// <summary>
        /// This flag is neither written nor read, so it only marks locally built instances, such as
        /// the one from WrongRequestReceivedPacket, whose ConnectionId stays Guid.Empty.
        /// </summary>
        internal bool WrongRequestReceived = false;

        internal static ClientCreateDataConnPacket WrongRequestReceivedPacket()
        {
            ClientCreateDataConnPacket result = new ClientCreateDataConnPacket();

            result.WrongRequestReceived = true;

            return result;
        }

        /// <summary>
        /// Build sets only the Guid and leaves WrongRequestReceived false.
        /// </summary>
        public static ClientCreateDataConnPacket Build(Guid connectionId)
        {
            ClientCreateDataConnPacket result = new ClientCreateDataConnPacket();
            result.ConnectionId = connectionId;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            // The Guid goes out as the hyphenated 36-character text from ToString(). Read parses
            // it back with new Guid(string), which throws if the text is not a valid Guid.
            writer.WriteString(ConnectionId.ToString());
        }

        public void Read(BinaryReader reader)
        {
            ConnectionId = new Guid(reader.ReadString());
        }
    }

    /// <summary>
    /// Acknowledges a data connection with the same Guid-as-text encoding, followed by a host name
    /// string.
    /// </summary>
    class CreateDataConnAckPacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_DATA_CONN_ACK;

        public Guid ConnectionId;
        public string Hostname;

        public static CreateDataConnAckPacket Build(Guid connectionId,
            string hostname)
        {
            CreateDataConnAckPacket result = new CreateDataConnAckPacket();

            result.ConnectionId = connectionId;
            result.Hostname = hostname;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(ConnectionId.ToString());
            writer.WriteString(Hostname);
        }

        public void Read(BinaryReader reader)
        {
            ConnectionId = new Guid(reader.ReadString());
            Hostname = reader.ReadString();
        }
    }

    /// <summary>
    /// Reply to CreateDataConnPacket, read by PerformHandshake. After the result byte it carries
    /// either the error text, for ERROR, or the host name, for OK, never both.
    /// </summary>
    class CreateDataConnResponsePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_DATA_CONN_RESP;

        public TubeResultStatus Result;
        public string ErrorMsg = null;
        /// <summary>
        /// Set only for OK replies; for ERROR it stays null.
        /// </summary>
        public string Hostname;

        /// <summary>
        /// The builders match what Write sends: the success builder sets Hostname and the failure
        /// builder sets ErrorMsg.
        /// </summary>
        public static CreateDataConnResponsePacket BuildSuccessfulResponsePacket(
            string hostname)
        {
            CreateDataConnResponsePacket result =
                new CreateDataConnResponsePacket();
            result.Result = TubeResultStatus.OK;
            result.Hostname = hostname;
            return result;
        }

        public static CreateDataConnResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            CreateDataConnResponsePacket result = new CreateDataConnResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;

            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);

            if (Result.Equals(TubeResultStatus.ERROR))
            {
                writer.WriteString(ErrorMsg);
            }

            // Example: BuildSuccessfulResponsePacket("h") writes the type byte, the OK byte and
            // "h". A result that is neither OK nor ERROR writes only the two bytes.
            if (Result.Equals(TubeResultStatus.OK))
            {
                writer.WriteString(Hostname);
            }
        }

        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
            {
                ErrorMsg = reader.ReadString();
            }

            // Read mirrors Write exactly, so a result byte with any other value leaves both
            // strings unread and the stream positioned right after that byte.
            if (Result.Equals(TubeResultStatus.OK))
            {
                Hostname = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Opens a tube session with user name and password, using the same layout as
    /// CreateControlConnPacket but its own type code.
    /// </summary>
    public class StartTubeSessionPacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.OPEN_TUBE_SESSION;

        public string UserName;
        public string Password;

        public StartTubeSessionPacket() { }

        public static StartTubeSessionPacket Build(string userName, string password)
        {
            StartTubeSessionPacket result = new StartTubeSessionPacket();

            result.UserName = userName;
            result.Password = password;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(UserName);
            writer.WriteString(Password);
        }

        public void Read(BinaryReader reader)
        {
            UserName = reader.ReadString();
            Password = reader.ReadString();
        }
    }

    /// <summary>
    /// Session reply in the shared response layout: the result byte, then the error text only on
    /// ERROR.
    /// </summary>
    public class StartTubeSessionResponsePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.OPEN_TUBE_SESSION_RESP;

        public TubeResultStatus Result;
        public string ErrorMsg = null;

        public StartTubeSessionResponsePacket() { }

        public static StartTubeSessionResponsePacket BuildSuccessfulResponsePacket()
        {
            StartTubeSessionResponsePacket result = new StartTubeSessionResponsePacket();

            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static StartTubeSessionResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            StartTubeSessionResponsePacket result = new StartTubeSessionResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);


            if (Result.Equals(TubeResultStatus.ERROR))
            {
                writer.WriteString(ErrorMsg);
            }
        }

        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
            {
                ErrorMsg = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Carries SrcUser, then DstUser, as two strings after the type byte.
    /// </summary>
    public class CreateTubePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_TUBE;

        public string SrcUser;
        public string DstUser;

        public CreateTubePacket() { }

        public static CreateTubePacket Build(string srcUser, string dstUser)
        {
            CreateTubePacket result = new CreateTubePacket();

            result.SrcUser = srcUser;
            result.DstUser = dstUser;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(SrcUser);
            writer.WriteString(DstUser);
        }

        public void Read(BinaryReader reader)
        {
            SrcUser = reader.ReadString();
            DstUser = reader.ReadString();
        }
    }

    /// <summary>
    /// Same response layout as the other replies, used for tube creation.
    /// </summary>
    public class CreateTubeResponsePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.CREATE_TUBE_RESP;

        public TubeResultStatus Result;
        public string ErrorMsg = null;

        public CreateTubeResponsePacket() { }

        public static CreateTubeResponsePacket BuildSuccessfulResponsePacket()
        {
            CreateTubeResponsePacket result = new CreateTubeResponsePacket();

            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static CreateTubeResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            CreateTubeResponsePacket result = new CreateTubeResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);


            if (Result.Equals(TubeResultStatus.ERROR))
            {
                writer.WriteString(ErrorMsg);
            }
        }

        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
            {
                ErrorMsg = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Same layout as CreateTubePacket, told apart only by its DELETE_TUBE type byte.
    /// </summary>
    public class DeleteTubePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.DELETE_TUBE;

        public string SrcUser;
        public string DstUser;

        public DeleteTubePacket() { }

        public static DeleteTubePacket Build(string srcUser, string dstUser)
        {
            DeleteTubePacket result = new DeleteTubePacket();

            result.SrcUser = srcUser;
            result.DstUser = dstUser;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(SrcUser);
            writer.WriteString(DstUser);
        }

        public void Read(BinaryReader reader)
        {
            SrcUser = reader.ReadString();
            DstUser = reader.ReadString();
        }
    }

    /// <summary>
    /// Reply to a delete request; ErrorMsg goes on the wire only for ERROR.
    /// </summary>
    public class DeleteTubeResponsePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.DELETE_TUBE_RESP;

        public TubeResultStatus Result;
        public string ErrorMsg = null;

        public DeleteTubeResponsePacket() { }

        public static DeleteTubeResponsePacket BuildSuccessfulResponsePacket()
        {
            DeleteTubeResponsePacket result = new DeleteTubeResponsePacket();

            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static DeleteTubeResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            DeleteTubeResponsePacket result = new DeleteTubeResponsePacket();

            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);


            if (Result.Equals(TubeResultStatus.ERROR))
            {
                writer.WriteString(ErrorMsg);
            }
        }

        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
            {
                ErrorMsg = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Request with no body: the type byte alone is the whole message.
    /// </summary>
    public class ListUserTubesPacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.USER_TUBES;

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
        }
    }

    /// <summary>
    /// Lists tube users as an Int32 count followed, for each user, by a name string and a connected
    /// flag.
    /// </summary>
    public class ListUserTubesResponsePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.USER_TUBES_RESPONSE;

        public System.Collections.Generic.List<TubeUser> Users;

        internal static ListUserTubesResponsePacket Build(System.Collections.Generic.List<TubeUser> srcUsers)
        {
            ListUserTubesResponsePacket result = new ListUserTubesResponsePacket();

            result.Users = srcUsers;
            return result;
        }

        /// <summary>
        /// Users must be set, normally through Build, before Write is called. The list is written
        /// as given, so order and duplicates are kept.
        /// </summary>
        internal void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);

            // The count goes first so Read knows how many pairs follow; for example, two users
            // give 2, then name1, flag1, name2, flag2.
            writer.WriteInt32(Users.Count);

            foreach (TubeUser user in Users)
            {
                writer.WriteString(user.Name);
                writer.WriteBool(user.Connected);
            }
        }

        public void Read(BinaryReader reader)
        {
            // A count of zero or less leaves an empty list, since the loop never runs.
            int usersCount = reader.ReadInt32();

            // Read always replaces Users with a new list rather than appending to an existing one.
            Users = new System.Collections.Generic.List<TubeUser>();

            for (int i = 0; i < usersCount; i++)
            {
                TubeUser user = new TubeUser();
                user.Name = reader.ReadString();
                user.Connected = reader.ReadBoolean();

                Users.Add(user);
            }
        }
    }

    /// <summary>
    /// Same bodiless request shape as ListUserTubesPacket, told apart only by its type byte.
    /// </summary>
    public class ListTubesSharedWithUserPacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.SHARED_WITH_USER_TUBES;

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
        }
    }

    /// <summary>
    /// Same count-then-entries layout as ListUserTubesResponsePacket under its own type byte, so
    /// once the type byte is read both replies are parsed the same way.
    /// </summary>
    public class ListTubesSharedWithUserResponsePacket
    {
        const TubeMessagesTypes MessageType = TubeMessagesTypes.SHARED_WITH_USER_TUBES_RESPONSE;

        public System.Collections.Generic.List<TubeUser> Users;

        internal static ListTubesSharedWithUserResponsePacket Build(System.Collections.Generic.List<TubeUser> users)
        {
            ListTubesSharedWithUserResponsePacket result = new ListTubesSharedWithUserResponsePacket();

            result.Users = users;
            return result;
        }

        internal void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);

            writer.WriteInt32(Users.Count);

            foreach (TubeUser user in Users)
            {
                writer.WriteString(user.Name);
                writer.WriteBool(user.Connected);
            }
        }

        public void Read(BinaryReader reader)
        {
            int usersCount = reader.ReadInt32();

            Users = new System.Collections.Generic.List<TubeUser>();

            for (int i = 0; i < usersCount; i++)
            {
                TubeUser user = new TubeUser();
                user.Name = reader.ReadString();
                user.Connected = reader.ReadBoolean();

                Users.Add(user);
            }
        }
    }
}
