/*
 * Writes a DataSet as an Int32 length followed by BinaryFormatter bytes, and reads it back the
 * same way. A null DataSet is written as length 0, and a length of 0 reads back as null, so null
 * round-trips. Reading fills a buffer in a loop and then deserializes it through a binder. The
 * binder only resolves arrays, primitives, System.Data types and a short list of framework types.
 * Any failure while reading is logged and turned into a null result.
 */
using System;
using System.Collections;
using System.IO;
using System.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Codice.LogWrapper;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class DataSetSerializer
    {
        /// <summary>
        /// Serialize a DataSet into the byte stream.
        /// </summary>
        /// <param name="queryResult">DataSet to pack into a byte array.</param>
        public static void SerializeDataSet(
            DataSet queryResult, PlasticBinaryWriter writer)
        {
            if (queryResult == null)
            {
                writer.WriteInt32(0);
                return;
            }

            // Both sides use the same Remoting context and the Simple assembly style, so
            // assemblies are identified by their simple name when types are resolved on the other
            // end.
            StreamingContext context = new StreamingContext(
                StreamingContextStates.Remoting);

            BinaryFormatter bf = new BinaryFormatter(null, context);
            bf.AssemblyFormat = System.Runtime.Serialization.Formatters.
                FormatterAssemblyStyle.Simple;

            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, queryResult);
                // The length comes from the stream position after serializing. For example, 1200
                // bytes written gives a prefix of 1200, followed by those 1200 bytes.
                writer.WriteInt32((int)ms.Position);
                writer.WriteBytes(ms.ToArray(), 0, (int)ms.Position);
            }
        }

        /// <summary>
        /// Deserialize a byte stream into a DataSet.
        /// </summary>
        /// <param name="reader">Reader including the DataSet serialized in the byte array.</param>
        public static DataSet DeserializeDataSet(PlasticBinaryReader reader)
        {
            int dataSetSize = reader.ReadInt32();

            if (dataSetSize == 0)
                return null;

            byte[] dataSetBytes = new byte[dataSetSize];

            try
            {
                int offset = 0;
                // Read may return fewer bytes than asked for, so this loops until dataSetSize
                // bytes have arrived. For example, reads of 800 and then 400 fill a 1200-byte
                // buffer. A return of 0 means the stream ended early.
                while (offset < dataSetSize)
                {
                    int read = reader.Read(dataSetBytes, offset, dataSetSize - offset);

                    if (read == 0)
                        throw new EndOfStreamException();

                    offset += read;
                }

                StreamingContext context = new StreamingContext(StreamingContextStates.Remoting);
                using (MemoryStream ms = new MemoryStream(dataSetBytes))
                {
                    BinaryFormatter bf = new BinaryFormatter(null, context);
                    bf.AssemblyFormat = System.Runtime.Serialization.Formatters.
                        FormatterAssemblyStyle.Simple;
                    bf.Binder = new DataSetTypesBinder();

                    // A payload that is not a DataSet gives null through the as cast rather than
                    // an exception.
                    return bf.Deserialize(ms) as DataSet;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error deserializing a dataset {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Only lets through the types a serialized DataSet is made of.
        /// </summary>
        class DataSetTypesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(
                    string.Format("{0}, {1}", typeName, assemblyName), false);

                // Throwing here aborts Deserialize, and the catch below turns that into a null
                // result.
                if (type == null || !IsAllowedType(type))
                {
                    throw new SerializationException(string.Format(
                        "Type not allowed while deserializing a dataset: {0}",
                        typeName));
                }

                return type;
            }

            static bool IsAllowedType(Type type)
            {
                // Arrays are judged by their element type, recursively, so int[][] passes as a
                // primitive and object[] passes through mAllowedTypes.
                if (type.IsArray)
                    return IsAllowedType(type.GetElementType());

                if (type.IsPrimitive)
                    return true;

                if (type.Namespace != null &&
                    (type.Namespace == "System.Data" ||
                     type.Namespace.StartsWith("System.Data.")))
                    return true;

                return Array.IndexOf(mAllowedTypes, type) >= 0;
            }

            static readonly Type[] mAllowedTypes = new Type[]
            {
                typeof(object),
                typeof(string),
                typeof(decimal),
                typeof(DateTime),
                typeof(DateTimeOffset),
                typeof(TimeSpan),
                typeof(Guid),
                typeof(DBNull),
                typeof(ArrayList),
                typeof(Hashtable),
                typeof(BitArray)
            };
        }

        static readonly ILog mLog = LogManager.GetLogger("QuerySerializer");
    }
}
