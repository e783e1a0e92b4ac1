/*
 * Turns the attribute row at the reader's current position into an AttributeInfo for replication.
 * ObjectManager builds the attribute from that row, and its id, name and repository id are copied
 * over. The same row then supplies the replication fields through SqlReplicatorQuery.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class AttributeReader
    {
        internal static AttributeInfo Read(
            RepId repId, CmDataReader cmreader)
        {
            // build internal attribute info
            CMAttribute attr = (CMAttribute)ObjectManager.GetAttribute(repId, cmreader);

            AttributeInfo info = new AttributeInfo();
            info.RepId = repId;
            info.Id = attr.ObjId;
            info.Name = attr.Name;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider, info);

            return info;
        }
    }
}
