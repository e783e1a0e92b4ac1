/*
 * Converts a repository mapping to and from a single "guid|repspec|url" string. Parse requires
 * exactly three non-empty fields and a valid GUID, and throws a CmException with
 * SYNC_ATTRIBUTE_UNPARSEABLE otherwise.
 */
using System;

namespace Codice.CM.Common.Sync
{
    public static class SyncAttributeParser
    {
        public static string Serialize(SyncRepositoryMapping mapping)
        {
            return mapping.RepositoryGuid.ToString() +
                   SEPARATOR +
                   mapping.RepSpec +
                   SEPARATOR +
                   mapping.Url;
        }

        public static SyncRepositoryMapping Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            // Empty fields are dropped, so "g||url" yields two fields and is rejected. A '|'
            // inside RepSpec or Url also changes the field count.
            string[] fields = data.Split(
                new char[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);

            if (fields.Length != CORRECT_NUMBER_OF_FIELDS)
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            SyncRepositoryMapping result = new SyncRepositoryMapping();

            try
            {
                // Any GUID format error is reported as the same unparseable-attribute exception.
                result.RepositoryGuid = new Guid(fields[0]);
            }
            catch
            {
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");
            }

            result.RepSpec = fields[1];
            result.Url = fields[2];

            return result;
        }

        const char SEPARATOR = '|';
        const int CORRECT_NUMBER_OF_FIELDS = 3;
    }

    public class SyncRepositoryMapping
    {
        public Guid RepositoryGuid;
        public string RepSpec;
        public string Url;
    }
}
