/*
 * Returns the result of a query as a DataSet. After the version byte, the whole DataSet is written
 * and read by DataSetSerializer, so its table and row layout on the wire is defined there rather
 * than in this class.
 */
using System;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ExecuteQueryResultResponseMessage : INetworkMessage
    {
        public byte Version;
        public DataSet QueryResult;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            DataSetSerializer.SerializeDataSet(QueryResult, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            QueryResult = DataSetSerializer.DeserializeDataSet(reader);
        }
    }
}
