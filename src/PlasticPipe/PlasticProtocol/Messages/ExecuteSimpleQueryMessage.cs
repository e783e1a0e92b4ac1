/*
 * Carries structured queries to a server, either one query for one repository or a batch of
 * queries for a set of repositories. Both classes write the version byte, then the repository
 * identifiers, then the queries through QuerySerialization, and read them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ExecuteSimpleQueryMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public Query Query;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            QuerySerialization.SerializeQuery(Query, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Query = QuerySerialization.DeserializeQuery(reader);
        }
    }

    public class ExecuteSimpleQueriesMessage : INetworkMessage
    {
        public byte Version;
        public RepIdArray RepIds;
        public Query[] Queries;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            RepIds.Serialize(writer);

            // The query count precedes the queries so the reader knows how many to read. The query
            // count and the repository id list are written separately, and nothing here requires
            // them to be the same length.
            writer.WriteInt32(Queries.Length);
            for (int i = 0; i < Queries.Length; i++)
            {
                QuerySerialization.SerializeQuery(Queries[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // RepIdArray starts empty and fills itself from the stream.
            RepIds = new RepIdArray(null);
            RepIds.Deserialize(reader);

            int numQueries = reader.ReadInt32();

            Queries = new Query[numQueries];
            for (int i = 0; i < numQueries; i++)
            {
                Queries[i] = QuerySerialization.DeserializeQuery(reader);
            }
        }
    }
}
