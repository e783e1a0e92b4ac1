/*
 * Builds a minimal replication entry from the current row's raw columns. Only the object id and
 * GUID are read, with the GUID rebuilt from its high and low 64-bit halves. The seid and acl ids
 * are set to -1, and the entry is flagged as a reference.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Data
{
    internal static class UnconnectedReader
    {
        internal static ReplicatedObjectInfoPusher Read(
            RepId repId,
            CmDataReader cmreader)
        {
            // don't need to build anything else than the id and GUID
            ReplicatedObjectInfoPusher info = new ReplicatedObjectInfoPusher();
          
            info.ObjectId = Convert.ToInt64(cmreader.Reader["iobjid"]);
            long guidhigh = Convert.ToInt64(cmreader.Reader["iguidhigh"]);
            long guidlow = Convert.ToInt64(cmreader.Reader["iguidlow"]);
            info.GUID = GUIDStorer.GuidFromLongs(guidhigh, guidlow);
            info.seidId = -1;
            info.aclId = -1;
            info.bIsReference = true;

            return info;
        }
    }
}
