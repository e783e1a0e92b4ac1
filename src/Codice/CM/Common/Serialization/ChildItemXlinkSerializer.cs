/*
 * Writes an xlink record to a binary stream and reads it back, accepting more than one byte
 * layout. SerializeXlink writes these fields in order: the GUID, the writable flag, the
 * expansion-rule count as a string followed by the rules, the root, the name, the changeset GUID,
 * the repository spec and two relative flags. DeserializeXlink reads the fields back in the same
 * order, with two exceptions. DeserializeXlinkBasicInfo first works out whether the GUID came
 * before or after the writable byte. Then IsNumExpansionRules decides whether the next string is a
 * rule count or is already the root.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class ChildItemXlinkSerializer
    {
        public static void SerializeXlink(Xlink xlink, PlasticBinaryWriter writer)
        {
            // A null xlink is written as the GUID_FOR_NULL_OBJECT bytes alone, with no other
            // fields. DeserializeXlinkBasicInfo looks for this marker and returns null, so the
            // reader never reads past it.
            if (xlink == null)
            {
                writer.WriteBytes(GUID_FOR_NULL_OBJECT.ToByteArray());
                return;
            }

            SerializedObjectManager.SerializeGUID(xlink.GUID, writer);
            writer.WriteBool(xlink.Writable);

            // The rule count goes out as a string in the same slot a root string may occupy in
            // other layouts, so the reader can tell the two apart by content.
            SerializeExpansionRules(xlink.ExpansionRules, writer);

            writer.WriteString(xlink.Root);
            writer.WriteString(xlink.Name);
            writer.WriteBytes(xlink.ChangesetGuid.ToByteArray());
            SerializedObjectManager.SerializeRepSpec(xlink.RepSpec, writer);
            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);
        }

        public static Xlink DeserializeXlink(PlasticBinaryReader reader)
        {
            // A null result means the null marker was read, and no further bytes belong to this
            // xlink.
            Xlink result = DeserializeXlinkBasicInfo(reader);
            if (result == null)
                return null;

            // This string is either the expansion-rule count or, in streams that carry no rules,
            // the root itself.
            string field = reader.ReadString();

            short numExpansionRules;
            bool isExpansionRules = IsNumExpansionRules(field,
                out numExpansionRules);
            if (!isExpansionRules)
            {
                result.Root = field;
            }
            else
            {
                // A count of -1, which is written for a null rule list, gives back null rules. The
                // real root string always follows the count.
                result.ExpansionRules = DeserializeExpansionRules(
                    numExpansionRules, reader);

                result.Root = reader.ReadString();
            }

            result.Name = reader.ReadString();
            // From here on the reads must match the order of the writes in SerializeXlink field
            // for field, or every later field is misread.
            result.ChangesetGuid = new Guid(reader.ReadBytes(GUID_SIZE));
            result.RepSpec = SerializedObjectManager.DeserializeRepSpec(reader);
            result.RelativeRepository = reader.ReadBoolean();
            result.RelativeServer = reader.ReadBoolean();

            return result;
        }

        static void SerializeExpansionRules(
            IList<ExpansionRule> expansionRules,
            PlasticBinaryWriter writer)
        {
            if (expansionRules == null)
            {
                // "-1" marks a null list, which is distinct from "0" for an empty one;
                // DeserializeExpansionRules turns it back into null.
                writer.WriteString("-1");
                return;
            }

            writer.WriteString(expansionRules.Count.ToString());

            foreach (ExpansionRule rule in expansionRules)
            {
                writer.WriteBytes(rule.Branch.ToByteArray());
                writer.WriteBytes(rule.TargetBranch.ToByteArray());
                writer.WriteBool(rule.bIsUserDefined);
            }
        }

        /// <summary>
        /// A field starting with '/' is a root path. A field that parses as a short is a rule
        /// count. Anything else is logged and used as the root. For example, "/src" gives a root,
        /// "2" gives two rules, and "abc" gives a warning and the root "abc".
        /// </summary>
        static bool IsNumExpansionRules(string field,
            out short numExpansionRules)
        {
            if (field[0] == '/')
            {
                numExpansionRules = -1;
                return false;
            }

            if (short.TryParse(field, out numExpansionRules))
                return true;

            mLog.WarnFormat(
                "The field '{0}' is not a valid root (cm path) " +
                "but it's not a number so it will be used as root.", field);

            numExpansionRules = -1;

            return false;
        }

        static IList<ExpansionRule> DeserializeExpansionRules(
            short numExpansionRules, PlasticBinaryReader reader)
        {
            // Negative counts yield null rather than an empty list, which mirrors the "-1" written
            // for a null list.
            if (numExpansionRules < 0)
                return null;

            IList<ExpansionRule> expansionRules =
                new List<ExpansionRule>(numExpansionRules);

            for (int i = 0; i < numExpansionRules; i++)
            {
                ExpansionRule rule = new ExpansionRule();
                rule.Branch = new Guid(reader.ReadBytes(GUID_SIZE));
                rule.TargetBranch = new Guid(reader.ReadBytes(GUID_SIZE));
                rule.bIsUserDefined = reader.ReadBoolean();
                expansionRules.Add(rule);
            }

            return expansionRules;
        }

        static Xlink DeserializeXlinkBasicInfo(PlasticBinaryReader reader)
        {
            // These bytes may be the GUID or may start with the
            // writable boolean byte, so they are called "first bytes"
            byte[] firstBytes = reader.ReadBytes(GUID_SIZE);
            // All 16 bytes are parsed as a GUID so the null marker can be checked, even though
            // they may really be the flag followed by 15 GUID bytes.
            Guid xlinkGuid = new Guid(firstBytes);

            if (xlinkGuid == GUID_FOR_NULL_OBJECT)
                return null;

            // Every non-null record reads one more byte. It is either the writable flag, when the
            // GUID came first, or the last GUID byte, when the flag came first.
            byte nextByte = reader.ReadByte();

            Xlink result = new Xlink();

            // This is the GUID-then-flag layout. For example, if firstBytes[0] is 0x7A and
            // nextByte is 1, the GUID is firstBytes unchanged and Writable is true.
            if (!IsBooleanByte(firstBytes[0]) && IsBooleanByte(nextByte))
            {
                result.GUID = xlinkGuid;
                result.Writable = nextByte == BOOLEAN_TRUE_BYTE;
                return result;
            }

            // This is the flag-then-GUID layout. For example, if firstBytes[0] is 0 and nextByte
            // is 0xC3, Writable is false and the GUID is bytes 1 to 15 followed by 0xC3.
            if (IsBooleanByte(firstBytes[0]) && !IsBooleanByte(nextByte))
            {
                List<byte> guidBytes = new List<byte>(GUID_SIZE);
                for (int i = 1; i < firstBytes.Length; i++)
                    guidBytes.Add(firstBytes[i]);
                guidBytes.Add(nextByte);
                result.GUID = new Guid(guidBytes.ToArray());
                result.Writable = firstBytes[0] == BOOLEAN_TRUE_BYTE;
                return result;
            }

            // When both bytes look boolean, or neither does, the layout cannot be told apart, so
            // GUID-then-flag is assumed and a warning is logged.
            result.GUID = xlinkGuid;
            result.Writable = nextByte == BOOLEAN_TRUE_BYTE;

            mLog.WarnFormat(
                "Ambiguous xlink format, used the new format (GUID+Boolean). "
                + "Xlink: {0} Writable: {1}",
                result.GUID, result.Writable);

            return result;
        }

        /// <summary>
        /// Only the values 0 and 1 count as boolean bytes for the layout detection.
        /// </summary>
        static bool IsBooleanByte(byte byteValue)
        {
            return BOOLEAN_TRUE_BYTE == byteValue ||
                   byteValue == BOOLEAN_FALSE_BYTE;
        }

        const byte BOOLEAN_FALSE_BYTE = 0;
        const byte BOOLEAN_TRUE_BYTE = 1;
        const int GUID_SIZE = 16;

        static readonly Guid GUID_FOR_NULL_OBJECT = Guid.Empty;
        static readonly ILog mLog = LogManager.GetLogger("TreeNodeReader");
    }
}
