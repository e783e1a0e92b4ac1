/*
 * Fills ADO.NET command parameters with binary, string and timestamp values, and creates
 * parameters already attached to a command. For SQLite, timestamps travel as Int64 UTC file times,
 * so AssignTimeStamp and GetTimeStamp must be called with the same provider.
 */
using System;
using System.Data;

using Codice.CM.Server;

namespace Codice.CM.Data
{
    public class DataParam
    {
        public static void AssignBinaryParam(IDbDataParameter parameter, byte[] data)
        {
            // A null array becomes empty, so Value is never null and Size is 0.
            if (data == null)
                data = new byte[0];

            parameter.Value = data;
            parameter.Size = data.Length;
        }

        public static void AssignBinaryParam(IDbDataParameter parameter, byte[] data, int dataLen)
        {
            if (data == null)
                data = new byte[0];

            parameter.Value = data;

            // -1 means the whole array; otherwise only dataLen bytes count, e.g. a 4096-byte
            // buffer with dataLen 100 gives Size 100.
            if (dataLen == -1)
                parameter.Size = data.Length;
            else
                parameter.Size = dataLen;
        }

        internal static void AssignStringParam(DataConnection dataConn, IDbDataParameter parameter, string str)
        {
            if (str == null)
            {
                // DBNull is how ADO.NET writes SQL NULL.
                parameter.Value = System.DBNull.Value;
                return;
            }

            parameter.Value = str;
        }

        internal static IDbDataParameter CreateParam(CmCommand command, string paramName)
        {
            IDbDataParameter result = command.CreateParameter();
            result.ParameterName = paramName;
            // Because the parameter is already added to the command, callers only set its Value.
            command.Parameters.Add(result);
            return result;
        }

        public static void AssignTimeStamp(ProviderName provider, IDbDataParameter p, DateTime timestamp)
        {
            if (provider == ProviderName.sqlite)
            {
                Int64 fileTime = timestamp.ToFileTimeUtc();
                p.Value = fileTime;
                return;
            }
            p.Value = timestamp;
        }

        public static DateTime GetTimeStamp(ProviderName provider, object input)
        {
            if (provider == ProviderName.sqlite)
            {
                // The cast throws if input is not a boxed Int64, for example DBNull.
                Int64 fileTime = (Int64)input;
                return DateTime.FromFileTimeUtc(fileTime);
            }
            return (DateTime)input;
        }
    }
}
