/*
 * Returns one query result. After the version byte, QuerySerialization writes the result using
 * QueryResultType, while Deserialize passes only the reader, so any type information needed to
 * read it back must come from the stream itself.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class QueryResultResponseMessage : INetworkMessage
    {
        public byte Version;
        public object QueryResult;
        public EnumQueryObjectType QueryResultType;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            QuerySerialization.SerializeQueryResult(QueryResult, writer, QueryResultType);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            QueryResult = QuerySerialization.DeserializeQueryResult(reader);
        }
    }
}
