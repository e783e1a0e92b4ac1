/*
 * Writes ReplicationParameters as three Int64 changeset bounds, then a count-prefixed list of
 * Int64 missing changeset ids, then two flags. The reader takes them back in that same order.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicationParametersSerializer
    {
        public static void SerializeReplicationParameters(
            ReplicationParameters parameters, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(parameters.BaseChangeset);

            writer.WriteInt64(parameters.StartChangeset);
            writer.WriteInt64(parameters.EndChangeset);

            // A null MissingCs is written as count 0, so after a round trip it comes back as an
            // empty array, not null. Example: {5, 9} writes 2, then 5 and 9 as Int64 values.
            if (parameters.MissingCs == null)
            {
                writer.WriteInt32(0);
            } else {
                writer.WriteInt32(parameters.MissingCs.Length);

                for (int i = 0; i < parameters.MissingCs.Length; i++)
                    writer.WriteInt64(parameters.MissingCs[i]);
            }

            writer.WriteBool(parameters.FetchAcls);
            writer.WriteBool(parameters.CreatePackage);
        }

        public static ReplicationParameters DeserializeReplicationParameters(
            PlasticBinaryReader reader)
        {
            ReplicationParameters result = new ReplicationParameters();

            result.BaseChangeset = reader.ReadInt64();

            result.StartChangeset = reader.ReadInt64();
            result.EndChangeset = reader.ReadInt64();

            int count = reader.ReadInt32();

            List<long> missingCs = new List<long>();

            for (int i = 0; i < count; i++)
                missingCs.Add(reader.ReadInt64());

            // MissingCs is always a non-null array after reading, even when the count is 0.
            result.MissingCs = missingCs.ToArray();

            result.FetchAcls = reader.ReadBoolean();
            result.CreatePackage = reader.ReadBoolean();

            return result;
        }
    }
}
