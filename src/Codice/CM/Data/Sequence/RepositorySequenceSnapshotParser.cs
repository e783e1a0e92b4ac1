/*
 * Converts a RepositorySequenceSnapshot to and from the text stored as an object comment. Print
 * writes every counter as key:value pairs joined by '#', then appends '@' and the deleted info,
 * and cuts the text to the configured comment limit. Parse ignores everything from the first '@'
 * onward and fills a new snapshot from the pairs it recognizes, logging and skipping any it cannot
 * use.
 */
using System.Globalization;

using Codice.LogWrapper;

namespace Codice.CM.Data.Sequence
{

    internal static class RepositorySequenceSnapshotParser
    {
        internal static string Print(
            ConnectionConfig config,
            RepositorySequenceSnapshot snapshot,
            string deletedInfo)
        {
            if (snapshot == null)
                return string.Empty;

            // Example: CsId 12, ShId -3, ObjId 40, AclId 7, SecPathBrEntryId -1 and deleted info
            // "x" print as "Cs:12#Sh:-3#Obj:40#Acl:7#Sec:-1@x". Invariant culture keeps the
            // numbers free of culture-specific formatting.
            string fullData = 
                CHANGESET_SEQ + SEQUENCE_FIELD_SEPARATOR + snapshot.CsId.ToString(CultureInfo.InvariantCulture) +
                SEQUENCES_SEPARATOR +
                SHELVE_SEQ + SEQUENCE_FIELD_SEPARATOR + snapshot.ShId.ToString(CultureInfo.InvariantCulture) +
                SEQUENCES_SEPARATOR +
                OBJECT_SEQ + SEQUENCE_FIELD_SEPARATOR + snapshot.ObjId.ToString(CultureInfo.InvariantCulture) +
                SEQUENCES_SEPARATOR +
                ACL_SEQ + SEQUENCE_FIELD_SEPARATOR + snapshot.AclId.ToString(CultureInfo.InvariantCulture) +
                SEQUENCES_SEPARATOR +
                SEC_PATH_BR_ENTRY_SEQ + SEQUENCE_FIELD_SEPARATOR + snapshot.SecPathBrEntryId.ToString(CultureInfo.InvariantCulture) +
                DELETED_INFO_SEPARATOR + deletedInfo;

            // Because the deleted info comes last, truncation to the limit cuts it before it
            // reaches the counters.
            int limit = config.ConfigParams.GetCommentLimit();
            if (fullData.Length < limit)
                return fullData;

            return fullData.Substring(0, limit);
        }

        internal static RepositorySequenceSnapshot Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
                return null;

            // Only the first piece is read. The deleted info after '@' is never parsed, so its
            // content does not affect the counters.
            string[] dataItems = data.Split(
                new char[] { DELETED_INFO_SEPARATOR }, 
                System.StringSplitOptions.RemoveEmptyEntries);

            return ParseSequencesSnapshot(dataItems[0]);
        }

        static RepositorySequenceSnapshot ParseSequencesSnapshot(string snapshot)
        {
            string[] sequences = snapshot.Split(
                new char[] { SEQUENCES_SEPARATOR }, 
                System.StringSplitOptions.RemoveEmptyEntries);
            // Fields with no matching pair in the text stay at 0.
            RepositorySequenceSnapshot result = new RepositorySequenceSnapshot();

            foreach (string sequence in sequences)
            {
                ParseSequence(sequence, result);
            }

            return result;
        }

        static void ParseSequence(string sequence, RepositorySequenceSnapshot result)
        {
            string[] keyvalue = sequence.Split(
                new char[] { SEQUENCE_FIELD_SEPARATOR }, 
                System.StringSplitOptions.RemoveEmptyEntries);

            // A pair needs exactly a key and a value, so "Cs" alone or "Cs:1:2" is logged and
            // skipped, as is a value that does not parse as a long.
            if (keyvalue.Length != 2)
            {
                LogInvalidSquence(sequence);
                return;
            }

            long seqvalue;
            if (!long.TryParse(keyvalue[1], out seqvalue))
            {
                LogInvalidSquence(sequence);
                return;
            }

            switch(keyvalue[0])
            {
                case OBJECT_SEQ:
                    result.ObjId = seqvalue;
                    break;
                case ACL_SEQ:
                    result.AclId = seqvalue;
                    break;
                case CHANGESET_SEQ:
                    result.CsId = seqvalue;
                    break;
                case SHELVE_SEQ:
                    result.ShId = seqvalue;
                    break;
                case SEC_PATH_BR_ENTRY_SEQ:
                    result.SecPathBrEntryId = seqvalue;
                    break;
                default:
                    LogInvalidSquence(sequence);
                    break;
            }
        }

        static void LogInvalidSquence(string sequence)
        {
            Codice.LogWrapper.LogManager.GetLogger("Sql").
                    WarnFormat("The stored sequence is not valid {0}", sequence);
        }

        const string OBJECT_SEQ = "Obj";
        const string ACL_SEQ = "Acl";
        const string CHANGESET_SEQ = "Cs";
        const string SHELVE_SEQ = "Sh";
        const string SEC_PATH_BR_ENTRY_SEQ = "Sec";

        const char SEQUENCE_FIELD_SEPARATOR = ':';
        const char SEQUENCES_SEPARATOR = '#';
        const char DELETED_INFO_SEPARATOR = '@';
    }
}
