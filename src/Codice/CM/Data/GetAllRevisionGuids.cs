/*
 * Builds a map from iobjid to Guid for each object row with itype 3 in one repository. Each Guid
 * is rebuilt from the two stored 64-bit halves with GUIDStorer.GuidFromLongs. The caller
 * constructs the class, calls Run, and then reads GetResult.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public class GetAllRevisionGuids
    {
        internal GetAllRevisionGuids(
            DataConnection dataConn,
            RepId repId)
        {
            mDataConn = dataConn;
            mRepId = repId;
        }

        public void Run()
        {
            // GetResult returns null until Run has completed.
            mResult = Get(mDataConn, mRepId);
        }

        public Dictionary<long, Guid> GetResult()
        {
            return mResult;
        }

        static Dictionary<long, Guid> Get(
            DataConnection dataConn,
            RepId repId)
        {
            Dictionary<long, Guid> ret =
                new Dictionary<long, Guid>();

            string sQuery = "SELECT iobjid, iguidhigh, iguidlow " +
                "FROM object WHERE itype = 3";

            CmConnection cmConn = dataConn.GetRepositoryConnection(repId);

            CmDataReader dr = null;

            try
            {
                dr =
                    dataConn.ExecuteReader(
                        cmConn, sQuery);

                while (dr.Read())
                {
                    long iObjId = Convert.ToInt64(
                        dr.Reader["iobjid"]);
                    long iGuidHigh = Convert.ToInt64(
                        dr.Reader["iguidhigh"]);
                    long iGuidLow = Convert.ToInt64(
                        dr.Reader["iguidlow"]);
                    Guid guid = GUIDStorer.GuidFromLongs(
                        iGuidHigh, iGuidLow);

                    // Dictionary.Add throws if an iobjid repeats, and that aborts the whole load.
                    ret.Add(iObjId, guid);
                }
            }
            finally
            {
                // The reader and the connection are released even when the query or a conversion
                // throws.
                dataConn.ReleaseReader(dr);
                dataConn.ReleaseConnection(cmConn);
            }

            return ret;
        }

        DataConnection mDataConn;
        RepId mRepId;

        Dictionary<long, Guid> mResult;
    }
}
