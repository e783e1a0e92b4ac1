/*
 * Turns the link row at the reader's current position into a LinkInfo holding the id, name and
 * repository. The replication fields are then read from the same row.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class LinkReader
    {
        internal static LinkInfo Read(
            RepId repId, CmDataReader cmreader)
        {
            // build internal link info
            Link link = ObjectManager.GetLink(repId, cmreader);

            LinkInfo info = new LinkInfo();
            info.RepId = repId;
            info.Id = link.ObjId;
            info.Name = link.Name;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider,info);

            return info;
        }
    }
}
