/*
 * Works out, once at construction, which of the given file data pieces (object id plus segment)
 * already have a stored revisiondata row whose type is not child info, and then answers membership
 * questions about them. The constructor runs one parameterized query per FileData over a single
 * repository connection and collects the matches. Each match is turned into an "objId@segment"
 * string key. ExistData builds the same key and looks it up, so all database work happens before
 * the first call to ExistData.
 */
using System;
using System.Collections;
using System.Data;

using Codice.CM.Common;
using static Codice.CM.Common.Serialization.PacketFileReader;

namespace Codice.CM.Data
{
    internal class ExistingDataChecker : IExistingDataChecker
    {
        internal ExistingDataChecker(
            DataConnection dataConn,
            RepId repId,
            FileData[] datas)
        {
            // Only the FileData entries that matched a row come back, so a pair that was never
            // passed in also reports as not existing.
            IList existingDatas = DoCalculateExisting(dataConn, repId, datas);
            mExistingDatas = new ArrayList();

            foreach (FileData eachFile in existingDatas)
            {
                // Example: objId 42 with segment 3 becomes the key "42@3", the same text ExistData
                // builds for (42, 3).
                string key = GetKey(eachFile.objId, eachFile.segment);

                mExistingDatas.Add(key);
            }
        }

        public bool ExistData(long iobjid, ulong segment)
        {
            string key = GetKey(iobjid, segment);

            // ArrayList.Contains compares the strings one by one, so each lookup grows with the
            // number of stored keys.
            return mExistingDatas.Contains(key);
        }

        IList DoCalculateExisting(DataConnection dataConn, RepId repId, FileData[] fileDatas)
        {
            ArrayList result = new ArrayList();

            // A null or empty array returns an empty list without opening a connection.
            if (fileDatas == null || fileDatas.Length == 0)
                return result;

            CmConnection connection = dataConn.GetRepositoryConnection(repId);

            CmCommand command = dataConn.CreateCommand(connection, EnumCommandType.cmdNormal);

            // The prefixed names serve both as the parameter names and, through string.Format, as
            // the {0} and {1} placeholders in QUERY; {2} becomes the numeric ChildInfo type
            // written straight into the SQL.
            var paramId = dataConn.GetParametersNamePrefix() + "object";
            var paramSegment = dataConn.GetParametersNamePrefix() + "segment";

            IDataParameter paramObjectId = command.CreateParameter();
            paramObjectId.ParameterName = paramId;

            IDataParameter paramSegmentId = command.CreateParameter();
            paramSegmentId.ParameterName = paramSegment;

            try
            {
                command.Parameters.Clear();

                command.Parameters.Add(paramObjectId);
                command.Parameters.Add(paramSegmentId);

                command.CommandText = string.Format(
                    QUERY,
                    paramId,
                    paramSegment,
                    (short)RevisionDataType.ChildInfo);

                // The same command and parameter objects are reused for every FileData; only their
                // values change between executions.
                foreach (FileData fileData in fileDatas)
                {
                    paramObjectId.Value = fileData.objId;
                    paramSegmentId.Value = (long)fileData.segment;

                    object objId = ObjectManager.CheckNull(dataConn.ExecuteScalar(connection, command));

                    if (objId != null)
                        result.Add(fileData);
                }
            }
            finally
            {
                // Runs on success and on exceptions, releasing the command before the connection
                // it was created on.
                command.Parameters.Clear();

                dataConn.ReleaseCommand(connection, command);

                dataConn.ReleaseConnection(connection);
            }

            return result;
        }

        string GetKey(long iobjid, ulong segment)
        {
            return string.Format(
                "{0}@{1}",
                iobjid,
                segment);
        }

        /// <summary>
        /// String keys built by GetKey, one for each FileData that was found in the constructor.
        /// </summary>
        ArrayList mExistingDatas;

        const string QUERY =
            @"SELECT iobjid " +
            @"FROM revisiondata " +
            @" WHERE fidobject = {0} AND isegment = {1} AND itype <> {2}";
    }
}
