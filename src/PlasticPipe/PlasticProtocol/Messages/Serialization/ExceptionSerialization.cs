using System;
using System.Reflection;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Error responses and exceptions on the wire. An error response is the code byte
    /// ERROR_RESPONSE (bit 7 set) followed by one exception. An exception is a kind byte: null,
    /// a plastic exception (Cm* and the protocol version exceptions, written by
    /// PlasticExceptionSerialization) or any other exception, sent as its type name and message.
    /// </summary>
    internal static class ExceptionSerialization
    {
        internal static void SerializeErrorResponse(Exception e, PlasticBinaryWriter writer)
        {
            writer.WriteByte(ERROR_RESPONSE);
            SerializeException(e, writer);
        }

        internal static Exception DeserializeErrorResponse(byte responseCode, PlasticBinaryReader reader)
        {
            if (responseCode != ERROR_RESPONSE)
                throw new Exception(string.Format(
                    "Unknown error response code {0} received from the server", responseCode));

            return DeserializeException(reader);
        }

        internal static void SerializeException(Exception e, PlasticBinaryWriter writer)
        {
            if (e == null)
            {
                writer.WriteByte((byte)ExceptionKind.Null);
                return;
            }

            if (IsPlasticException(e))
            {
                writer.WriteByte((byte)ExceptionKind.Plastic);
                PlasticExceptionSerialization.SerializePlasticException(e, writer);
                return;
            }

            writer.WriteByte((byte)ExceptionKind.Other);
            writer.WriteString(e.GetType().FullName);
            writer.WriteString(e.Message);
        }

        internal static Exception DeserializeException(PlasticBinaryReader reader)
        {
            ExceptionKind kind = (ExceptionKind)reader.ReadByte();

            switch (kind)
            {
                case ExceptionKind.Null:
                    return null;
                case ExceptionKind.Plastic:
                    return PlasticExceptionSerialization.DeserializePlasticException(reader);
                case ExceptionKind.Other:
                    string typeName = reader.ReadString();
                    string message = reader.ReadString();
                    return CreateException(typeName, message);
            }

            throw new Exception(string.Format("Unknown exception kind {0} received", (byte)kind));
        }

        static bool IsPlasticException(Exception e)
        {
            return e is CmException
                || e is MethodVersionNotSupportedException
                || e is MethodNotFoundException
                || e is CmCallContextChangeVersionNotSupportedException
                || e is CmCallContextMessageVersionNotSupportedException;
        }

        /// <summary>
        /// Rebuilds the exception as its own type when this side knows it and it takes a message;
        /// otherwise as a plain Exception that names the remote type.
        /// </summary>
        static Exception CreateException(string typeName, string message)
        {
            Type type = Type.GetType(typeName, false);

            if (type != null && typeof(Exception).IsAssignableFrom(type) &&
                type.GetConstructor(new Type[] { typeof(string) }) != null)
            {
                try
                {
                    return (Exception)Activator.CreateInstance(type, message);
                }
                catch (TargetInvocationException)
                {
                }
            }

            return new Exception(string.Format("{0}: {1}", typeName, message));
        }

        enum ExceptionKind : byte
        {
            Null,
            Plastic,
            Other
        }

        const byte ERROR_RESPONSE = 0x80;
    }
}
