/*
 * Returns several query results. After the version byte it writes a 32-bit count, then each result
 * through QuerySerialization together with its matching type. Deserialize reads that many results
 * back into an object array.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class QueryResultArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public object[] QueryResults;
        public EnumQueryObjectType[] QueryResultTypes;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // QueryResults must be non-null, and QueryResultTypes must hold at least as many
            // entries because entry i of each is used together. Three results write the count 3
            // followed by three result blocks.
            writer.WriteInt32(QueryResults.Length);

            for (int i = 0; i < QueryResults.Length; ++i)
            {
                QuerySerialization.SerializeQueryResult(QueryResults[i], writer, QueryResultTypes[i]);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int queryResultsLength = reader.ReadInt32();
            List<object> queryResults = new List<object>();

            for (int i = 0; i < queryResultsLength; ++i)
            {
                queryResults.Add(QuerySerialization.DeserializeQueryResult(reader));
            }

            QueryResults = queryResults.ToArray();
        }
    }
}
