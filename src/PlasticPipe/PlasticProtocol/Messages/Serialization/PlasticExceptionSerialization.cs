/*
 * Converts the exceptions that travel over the PlasticPipe protocol to and from a binary stream.
 * SerializePlasticException tests the exception against a fixed list of types. It writes a
 * one-byte tag from the private PlasticExceptionType enum, then hands the body to a small nested
 * serializer for that type. DeserializePlasticException reads the tag and dispatches to the
 * matching reader. Each nested Serialize and Deserialize pair must write and read the same fields
 * in the same order, because the stream carries no field names or lengths. Exceptions whose only
 * data is a message key and arguments share BaseCmExceptionSerializer and are rebuilt through
 * CreateException.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;

using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Every member is static and works only on the writer or reader passed in, so calls on
    /// separate streams share no state here.
    /// </summary>
    internal static class  PlasticExceptionSerialization
    {
        /// <summary>
        /// Writes the tag byte, then the body for the exception. The checks run in order and the
        /// first match wins, because `is` also matches subclasses. A type that is accepted where a
        /// broader checked type is expected must be tested before that broader type. Otherwise it
        /// is written under the broader tag, and the peer never receives its extra fields.
        /// </summary>
        internal static void SerializePlasticException(
            Exception e,
            PlasticBinaryWriter writer)
        {
            if (e is MethodVersionNotSupportedException)
            {
                // The version argument is 0 on every call. SerializeVersionAndType writes only the
                // type byte, whose top three bits are zero for any tag below 32, and
                // DeserializeType reads those bits as version 0.
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.MethodVersionNotSupportedException, writer);

                MethodVersionNotSupportedExceptionSerializer.Serialize(
                    e as MethodVersionNotSupportedException, writer);
                return;
            }

            if (e is MethodNotFoundException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.MethodNotFoundException, writer);

                MethodNotFoundExceptionSerializer.Serialize(
                    e as MethodNotFoundException, writer);
                return;
            }

            if (e is CmCallContextChangeVersionNotSupportedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CallContextChangeVersionNotSupportedException, writer);

                CmCallContextChangeVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextChangeVersionNotSupportedException, writer);
                return;
            }

            if (e is CmCallContextMessageVersionNotSupportedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmCallContextMessageVersionNotSupportedException, writer);

                CmCallContextMessageVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextMessageVersionNotSupportedException, writer);
                return;
            }

            // Must stay ahead of the CmSecurityAclException check.
            // CmPathSecurityExceptionSerializer.Serialize takes a CmSecurityAclException, so a
            // path security exception also passes that later test and would otherwise be tagged as
            // a plain ACL exception.
            if (e is CmPathSecurityException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmPathSecurityException, writer);

                CmPathSecurityExceptionSerializer.Serialize(
                    e as CmPathSecurityException, writer);
                return;
            }

            if (e is CmSecurityAclException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmSecurityAclException, writer);

                CmSecurityAclExceptionSerializer.Serialize(
                    e as CmSecurityAclException, writer);
                return;
            }

            // Carries no fields beyond the message key and arguments, so it reuses the base
            // layout. Only the tag tells the reader which type CreateException should build.
            if (e is CmSecurityException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmSecurityException, writer);

                BaseCmExceptionSerializer.Serialize(e as CmException, writer);
                return;
            }

            if (e is CmBeforeTriggerException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmBeforeTriggerException, writer);

                BaseCmExceptionSerializer.Serialize(
                    e as CmException, writer);
                return;
            }

            if (e is CmAfterTriggerException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmAfterTriggerException, writer);

                BaseCmExceptionSerializer.Serialize(
                    e as CmException, writer);
                return;
            }

            if (e is CmItemLoadedTwiceOnTreeException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmItemLoadedTwiceOnTreeException, writer);

                CmItemLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmItemLoadedTwiceOnTreeException, writer);
                return;
            }

            if (e is CmRevisionLoadedTwiceOnTreeException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException, writer);

                CmRevisionLoadedTwiceOnTreeExceptionSerializer.Serialize(
                    e as CmRevisionLoadedTwiceOnTreeException, writer);
                return;
            }

            if (e is CmAuthenticationMismatchException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmAuthenticationMismatchException, writer);

                CmAuthenticationMismatchExceptionSerializer.Serialize(
                    e as CmAuthenticationMismatchException, writer);
                return;
            }

            // The user-unknown, invalid-password and token-expired cases are tested before the
            // general CmAuthenticationException case. If one of them is also a
            // CmAuthenticationException, it still keeps its own tag.
            if (e is CmUserUnknownException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmUserUnknownException, writer);

                BaseCmExceptionSerializer.Serialize(
                    e as CmException, writer);
                return;
            }

            if (e is CmInvalidPasswordException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmInvalidPasswordException, writer);

                BaseCmExceptionSerializer.Serialize(
                    e as CmException, writer);
                return;
            }

            if (e is CmTokenExpiredException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmTokenExpiredException, writer);

                BaseCmExceptionSerializer.Serialize(
                    e as CmException, writer);
                return;
            }

            if (e is CmAuthenticationException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmAuthenticationException, writer);

                BaseCmExceptionSerializer.Serialize(
                    e as CmException, writer);
                return;
            }

            if (e is CmMergeNeededException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmMergeNeededException, writer);

                CmMergeNeededExceptionSerializer.Serialize(
                    e as CmMergeNeededException, writer);
                return;
            }

            if (e is CmConflictCannotBeResolvedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmConflictCannotBeResolvedException, writer);

                CmConflictCannotBeResolvedExceptionSerializer.Serialize(
                    e as CmConflictCannotBeResolvedException, writer);
                return;
            }

            if (e is CmServerCertificateException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmServerCertificateException, writer);

                CmServerCertificateExceptionSerializer.Serialize(
                    e as CmServerCertificateException, writer);
                return;
            }

            if (e is CmOrganizationMigratedException)
            {
                TypeAndVersion.SerializeVersionAndType(
                    0, PlasticExceptionType.CmOrganizationMigratedException, writer);

                CmOrganizationMigratedExceptionSerializer.Serialize(
                    e as CmOrganizationMigratedException, writer);
                return;
            }

            // An exception that matches none of the checks above is written under the generic
            // CmException tag with the base layout. The peer then rebuilds it as a plain
            // CmException, and no subclass-specific fields are sent.
            TypeAndVersion.SerializeVersionAndType(
                0, PlasticExceptionType.CmException, writer);

            BaseCmExceptionSerializer.Serialize(e as CmException, writer);
        }

        /// <summary>
        /// Reads one tag byte, reads the body with the serializer that matches the tag, and returns
        /// the rebuilt exception. It must start at the stream position where
        /// SerializePlasticException began writing, because the first byte is taken as the tag.
        /// Types that share the base layout go through DeserializeBasicCmException; the others have
        /// their own readers.
        /// </summary>
        internal static Exception DeserializePlasticException(
            PlasticBinaryReader reader)
        {
            // Throws if the top three bits of the tag byte are not zero; the low five bits select
            // the case below.
            PlasticExceptionType cmExceptionType = TypeAndVersion.DeserializeType(reader);

            switch (cmExceptionType)
            {
                case PlasticExceptionType.CmException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.CmSecurityException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.CmBeforeTriggerException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.CmAfterTriggerException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.CmItemLoadedTwiceOnTreeException:
                    return CmItemLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmRevisionLoadedTwiceOnTreeException:
                    return CmRevisionLoadedTwiceOnTreeExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmSecurityAclException:
                    return CmSecurityAclExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmPathSecurityException:
                    return CmPathSecurityExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmAuthenticationMismatchException:
                    return CmAuthenticationMismatchExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmMergeNeededException:
                    return CmMergeNeededExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmConflictCannotBeResolvedException:
                    return CmConflictCannotBeResolvedExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmServerCertificateException:
                    return CmServerCertificateExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmAuthenticationException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.CmUserUnknownException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.CmInvalidPasswordException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.CmTokenExpiredException:
                    return DeserializeBasicCmException(cmExceptionType, reader);
                case PlasticExceptionType.MethodVersionNotSupportedException:
                    return MethodVersionNotSupportedExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.MethodNotFoundException:
                    return MethodNotFoundExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CallContextChangeVersionNotSupportedException:
                    return CmCallContextChangeVersionNotSupportedExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmCallContextMessageVersionNotSupportedException:
                    return CmCallContextMessageVersionNotSupportedExceptionSerializer.Deserialize(reader);
                case PlasticExceptionType.CmOrganizationMigratedException:
                    return CmOrganizationMigratedExceptionSerializer.Deserialize(reader);
            }

            // Reached only for tag values the switch does not name. The enum declares 21 members,
            // so a byte whose low five bits give 21 to 31 passes DeserializeType and ends here.
            // For example, 0x15 returns null and leaves that exception's body unread in the
            // stream.
            return null;
        }

        /// <summary>
        /// Reads the base layout and builds the concrete exception for the tag through
        /// CreateException. It then attaches the default message that
        /// BaseCmExceptionSerializer.Deserialize extracted from the argument strings.
        /// </summary>
        private static CmException DeserializeBasicCmException(PlasticExceptionType type, PlasticBinaryReader reader)
        {
            string messageId;
            object[] paramList;
            string defaultMessage;

            BaseCmExceptionSerializer.Deserialize(reader, out messageId, out paramList, out defaultMessage);

            CmException result = CreateException(type, messageId, paramList);

            // CreateException returns null for tags outside its eight cases. The eight calls in
            // DeserializePlasticException all pass tags it handles, so with those callers this
            // branch is always taken.
            if (result != null)
                result.SetDefaultMessage(defaultMessage);

            return result;
        }

        /// <summary>
        /// Maps each base-layout tag to its constructor. The default message is not passed here;
        /// DeserializeBasicCmException sets it afterwards with SetDefaultMessage.
        /// </summary>
        private static CmException CreateException(
            PlasticExceptionType type, string messageId, object[] paramList)
        {
            switch (type)
            {
                case PlasticExceptionType.CmException:
                    return new CmException(messageId, paramList);
                case PlasticExceptionType.CmSecurityException:
                    return new CmSecurityException(messageId, paramList);
                case PlasticExceptionType.CmBeforeTriggerException:
                    return new CmBeforeTriggerException(messageId, paramList);
                case PlasticExceptionType.CmAfterTriggerException:
                    return new CmAfterTriggerException(messageId, paramList);
                case PlasticExceptionType.CmAuthenticationException:
                    return new CmAuthenticationException(messageId, paramList);
                case PlasticExceptionType.CmUserUnknownException:
                    // The user-unknown, invalid-password and token-expired constructors take only
                    // the argument list. For these three tags, the message key read from the
                    // stream is not passed on.
                    return new CmUserUnknownException(paramList);
                case PlasticExceptionType.CmInvalidPasswordException:
                    return new CmInvalidPasswordException(paramList);
                case PlasticExceptionType.CmTokenExpiredException:
                    return new CmTokenExpiredException(paramList);
            }

            return null;
        }

        /// <summary>
        /// The body is three bytes: minimum supported, maximum supported, then the version not
        /// supported. Deserialize reads them in that same order to fill the constructor.
        /// </summary>
        private static class MethodVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                MethodVersionNotSupportedException e, PlasticBinaryWriter writer)
            {
                // Each version travels as a single byte, so the values carried range from 0 to
                // 255.
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static MethodVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new MethodVersionNotSupportedException(
                    minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        /// <summary>
        /// The body is the single byte that identifies the method that was not found.
        /// </summary>
        private static class MethodNotFoundExceptionSerializer
        {
            internal static void Serialize(
                MethodNotFoundException e, PlasticBinaryWriter writer)
            {
                writer.WriteByte(e.MethodNotFound);
            }

            internal static MethodNotFoundException Deserialize(
                PlasticBinaryReader reader)
            {
                byte methodNotFound = reader.ReadByte();
                return new MethodNotFoundException(methodNotFound);
            }
        }

        /// <summary>
        /// Uses the same three version bytes as the method version serializer, preceded by one byte
        /// that holds the ChangeInCallContext value.
        /// </summary>
        private static class CmCallContextChangeVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                CmCallContextChangeVersionNotSupportedException e, PlasticBinaryWriter writer)
            {
                // The ChangeInCallContext value is narrowed to a byte and cast back on reading, so
                // it round-trips only for values from 0 to 255.
                writer.WriteByte((byte)e.Type);
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextChangeVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                ChangeInCallContext type = (ChangeInCallContext)reader.ReadByte();
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextChangeVersionNotSupportedException(
                    type, minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        /// <summary>
        /// Same layout as MethodVersionNotSupportedExceptionSerializer: minimum, maximum and
        /// not-supported version bytes.
        /// </summary>
        private static class CmCallContextMessageVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                CmCallContextMessageVersionNotSupportedException e, PlasticBinaryWriter writer)
            {
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextMessageVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextMessageVersionNotSupportedException(
                    minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        /// <summary>
        /// Shared layout for exceptions that carry only a message key and arguments. It writes the
        /// key string, a 16-bit argument count, then each argument as a string.
        /// </summary>
        private static class BaseCmExceptionSerializer
        {
            internal static void Serialize(CmException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.KeyMessage);

                // GetExceptionArgsForSerialization supplies the list to send. Deserialize later
                // splits it with GetDefaultMessageFromSerializationArgs and
                // GetExceptionArgsFromSerializationArgs, so both CmException helpers must agree on
                // the list's shape.
                object[] exceptionParams = e.GetExceptionArgsForSerialization();

                // A null argument list is written as a count of 0. Deserialize turns that back
                // into a null list and a null default message, not an empty array.
                if (exceptionParams == null)
                {
                    writer.WriteInt16(0);
                    return;
                }

                // The count is narrowed to Int16 and travels as a 16-bit value, which is what
                // Deserialize reads back.
                writer.WriteInt16((Int16)exceptionParams.Length);

                for (int i = 0; i < exceptionParams.Length; i++)
                {
                    // Arguments are sent through ToString and read back as strings. A numeric
                    // argument 42, for example, reaches the peer as the string "42".
                    writer.WriteString(exceptionParams[i].ToString());
                }
            }

            /// <summary>
            /// Reads the layout written by Serialize and returns the message key, the exception
            /// arguments and the default message through out parameters.
            /// </summary>
            internal static void Deserialize(
                PlasticBinaryReader reader,
                out string messageId, out object[] paramList, out string defaultMessage)
            {
                messageId = reader.ReadString();
                paramList = null;
                defaultMessage = null;

                Int16 exceptionParamsCount = reader.ReadInt16();

                // With a count of 0 the method returns with paramList and defaultMessage still
                // null. Neither CmException helper is called for an exception sent without
                // arguments.
                if (exceptionParamsCount == 0)
                    return;

                paramList = new object[exceptionParamsCount];

                for (int i = 0; i < exceptionParamsCount; i++)
                {
                    // Each argument is read as a string, matching the ToString text that Serialize
                    // wrote.
                    paramList[i] = reader.ReadString();
                }

                // The default message must be taken from the full list as received, before
                // paramList is replaced with the exception arguments. Swapping these two lines
                // would pass the reduced list to GetDefaultMessageFromSerializationArgs.
                defaultMessage = CmException.GetDefaultMessageFromSerializationArgs(paramList);
                paramList = CmException.GetExceptionArgsFromSerializationArgs(paramList);
            }
        }

        /// <summary>
        /// The item id is sent as its ToString text and passed back as a string to the constructor,
        /// followed by the two conflicting paths.
        /// </summary>
        private static class CmItemLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(CmItemLoadedTwiceOnTreeException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.ItemId.ToString());
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmItemLoadedTwiceOnTreeException Deserialize(
                PlasticBinaryReader reader)
            {
                string itemIdString = reader.ReadString();
                string pathInConflict1 = reader.ReadString();
                string pathInConflict2 = reader.ReadString();

                return new CmItemLoadedTwiceOnTreeException(
                    itemIdString, pathInConflict1, pathInConflict2);
            }
        }

        /// <summary>
        /// The revision id and changeset id are written as 64-bit integers ahead of the two
        /// conflicting paths; the reader consumes them in the same order.
        /// </summary>
        private static class CmRevisionLoadedTwiceOnTreeExceptionSerializer
        {
            internal static void Serialize(
                CmRevisionLoadedTwiceOnTreeException e, PlasticBinaryWriter writer)
            {
                writer.WriteInt64(e.RevId);
                writer.WriteInt64(e.ChangesetId);
                writer.WriteString(e.PathInConflict1);
                writer.WriteString(e.PathInConflict2);
            }

            internal static CmRevisionLoadedTwiceOnTreeException Deserialize(
                PlasticBinaryReader reader)
            {
                long revId = reader.ReadInt64();
                long changesetId = reader.ReadInt64();
                string pathInConflict1 = reader.ReadString();
                string pathInConflict2 = reader.ReadString();

                return new CmRevisionLoadedTwiceOnTreeException(
                    revId, changesetId, pathInConflict1, pathInConflict2);
            }
        }

        /// <summary>
        /// Writes the message key, permissions and description strings, then the two 32-bit parts
        /// of the RepId, Id before ModuleId. Deserialize rebuilds the RepId from those two values
        /// in that order.
        /// </summary>
        private static class CmSecurityAclExceptionSerializer
        {
            internal static void Serialize(CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.KeyMessage);
                writer.WriteString(e.Permissions);
                writer.WriteString(e.SOTDescription);
                writer.WriteUInt32(e.RepId.Id);
                writer.WriteUInt32(e.RepId.ModuleId);
            }

            internal static CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                string keyMessage = reader.ReadString();
                string permissions = reader.ReadString();
                string sotDescription = reader.ReadString();
                uint repId = reader.ReadUInt32();
                uint repModuleId = reader.ReadUInt32();

                return new CmSecurityAclException(
                    keyMessage, permissions, sotDescription, new RepId(repId, repModuleId));
            }
        }

        /// <summary>
        /// Shares the ACL layout. Serialize delegates to CmSecurityAclExceptionSerializer, and
        /// Deserialize reads the same five fields and returns a CmSecurityAclException built from
        /// them.
        /// </summary>
        private static class CmPathSecurityExceptionSerializer
        {
            internal static void Serialize(CmSecurityAclException e, PlasticBinaryWriter writer)
            {
                CmSecurityAclExceptionSerializer.Serialize(e, writer);
            }

            internal static CmSecurityAclException Deserialize(PlasticBinaryReader reader)
            {
                string keyMessage = reader.ReadString();
                string permissions = reader.ReadString();
                string sotDescription = reader.ReadString();
                uint repId = reader.ReadUInt32();
                uint repModuleId = reader.ReadUInt32();

                return new CmSecurityAclException(
                    keyMessage, permissions, sotDescription, new RepId(repId, repModuleId));
            }
        }

        /// <summary>
        /// Sends the client and server working modes as one byte each, client first, and casts them
        /// back to SEIDWorkingMode on reading.
        /// </summary>
        private static class CmAuthenticationMismatchExceptionSerializer
        {
            internal static void Serialize(
                CmAuthenticationMismatchException e, PlasticBinaryWriter writer)
            {
                writer.WriteByte((byte)e.ClientWorkingMode);
                writer.WriteByte((byte)e.ServerWorkingMode);
            }

            internal static CmAuthenticationMismatchException Deserialize(PlasticBinaryReader reader)
            {
                SEIDWorkingMode ClientWorkingMode = (SEIDWorkingMode)reader.ReadByte();
                SEIDWorkingMode ServerWorkingMode = (SEIDWorkingMode)reader.ReadByte();

                return new CmAuthenticationMismatchException(
                    ClientWorkingMode, ServerWorkingMode);
            }
        }

        /// <summary>
        /// Sends the first two exception arguments as strings. The reader passes them to the
        /// constructor as the source and destination branch names.
        /// </summary>
        private static class CmMergeNeededExceptionSerializer
        {
            internal static void Serialize(CmMergeNeededException e, PlasticBinaryWriter writer)
            {
                object[] args = e.GetExceptionArguments();
                writer.WriteString(args[0] as string);
                writer.WriteString(args[1] as string);
            }

            internal static CmMergeNeededException Deserialize(PlasticBinaryReader reader)
            {
                string srcBranchName = reader.ReadString();
                string dstBranchName = reader.ReadString();

                return new CmMergeNeededException(srcBranchName, dstBranchName);
            }
        }

        /// <summary>
        /// The body is the inner exception, written by ExceptionSerialization, followed by a
        /// MergeConflictArray that holds just the one conflict.
        /// </summary>
        private static class CmConflictCannotBeResolvedExceptionSerializer
        {
            internal static void Serialize(CmConflictCannotBeResolvedException e, PlasticBinaryWriter writer)
            {
                ExceptionSerialization.SerializeException(e.InnerException, writer);

                // The conflict is wrapped in a one-element MergeConflictArray so that the array's
                // own Serialize writes it; the reader uses the matching Deserialize.
                MergeConflictArray conflictArray = new MergeConflictArray();
                conflictArray.Add(e.Conflict);
                conflictArray.Serialize(writer);
            }

            internal static CmConflictCannotBeResolvedException Deserialize(PlasticBinaryReader reader)
            {
                Exception ex = ExceptionSerialization.DeserializeException(reader);

                MergeConflictArray conflictArray = new MergeConflictArray();
                conflictArray.Deserialize(reader);

                // Only element 0 is used, and it is cast with `as`. The constructor receives the
                // conflict when it is a DirectoryConflict and null otherwise.
                return new CmConflictCannotBeResolvedException(ex, conflictArray.Data[0] as DirectoryConflict);
            }
        }

        /// <summary>
        /// Writes the authentication message before the certificate info, using
        /// InstallServerCertificateMessage's helpers for the certificate. The constructor takes
        /// them in the opposite order, certificate first.
        /// </summary>
        private static class CmServerCertificateExceptionSerializer
        {
            internal static void Serialize(
                CmServerCertificateException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.AuthExceptionMessage);
                InstallServerCertificateMessage.SerializePlasticCertInfo(e.Certificate, writer);
            }

            internal static CmServerCertificateException Deserialize(PlasticBinaryReader reader)
            {
                string authExceptionMessage = reader.ReadString();
                PlasticCertInfo certInfo = InstallServerCertificateMessage.DeserializePlasticCertInfo(reader);

                return new CmServerCertificateException(certInfo, authExceptionMessage);
            }
        }

        /// <summary>
        /// The body is just the organization string.
        /// </summary>
        private static class CmOrganizationMigratedExceptionSerializer
        {
            internal static void Serialize(CmOrganizationMigratedException e, PlasticBinaryWriter writer)
            {
                writer.WriteString(e.Organization);
            }

            internal static CmOrganizationMigratedException Deserialize(PlasticBinaryReader reader)
            {
                string organization = reader.ReadString();
                return new CmOrganizationMigratedException(organization);
            }
        }

        /// <summary>
        /// Handles the tag byte: the low five bits hold the PlasticExceptionType and the top three
        /// bits a format version.
        /// </summary>
        private static class TypeAndVersion
        {
            /// <summary>
            /// Only the type is written, and the version argument does not go into the byte. The
            /// top three bits stay zero as long as the type value is below 32.
            /// </summary>
            internal static void SerializeVersionAndType(
                byte version, PlasticExceptionType type, PlasticBinaryWriter writer)
            {
                writer.WriteByte((byte)type);
            }

            internal static PlasticExceptionType DeserializeType(PlasticBinaryReader reader)
            {
                byte info = reader.ReadByte();
                // Shifting right by five keeps the top three bits. A tag byte of 0x25 gives
                // version 1 and is rejected, while 0x05 gives version 0 and type 5.
                byte version = (byte)(info >> 5);

                if (version != 0)
                    throw new Exception(
                        string.Format("CmExceptionType [{0}] is not supported", version));

                // Masking with 0x1F keeps the low five bits, so the returned type ranges from 0 to
                // 31.
                return (PlasticExceptionType)(byte)(info & 0x1F);
            }
        }

        /// <summary>
        /// Members take their values from declaration order starting at 0, and that number is the
        /// tag byte on the wire. Inserting or reordering members changes what each tag means to a
        /// peer. New members belong at the end and must stay below 32 to fit the five-bit field.
        /// </summary>
        private enum PlasticExceptionType : byte
        {
            CmException,
            CmSecurityException,
            CmBeforeTriggerException,
            CmAfterTriggerException,
            CmItemLoadedTwiceOnTreeException,
            CmRevisionLoadedTwiceOnTreeException,
            CmSecurityAclException,
            CmPathSecurityException,
            CmAuthenticationException,
            CmAuthenticationMismatchException,
            CmMergeNeededException,
            CmUserUnknownException,
            CmInvalidPasswordException,
            CmConflictCannotBeResolvedException,
            CmServerCertificateException,
            MethodVersionNotSupportedException,
            MethodNotFoundException,
            CallContextChangeVersionNotSupportedException,
            CmCallContextMessageVersionNotSupportedException,
            CmOrganizationMigratedException,
            /// <summary>
            /// The last member, with value 20, and the highest tag that either method handles.
            /// </summary>
            CmTokenExpiredException
        }
    }
}
