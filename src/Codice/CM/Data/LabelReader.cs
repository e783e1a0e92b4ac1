/*
 * Turns the marker row at the reader's current position into a MarkerInfo for replication. It
 * copies the id, name and changeset, then adds the replication fields from the same row.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class LabelReader
    {
        internal static MarkerInfo Read(
            RepId repId, CmDataReader cmreader)
        {
            // build internal Marker info
            Marker marker = ObjectManager.GetMarker(repId, cmreader);

            MarkerInfo info = new MarkerInfo();
            info.RepId = repId;
            info.Id = marker.ObjId;
            info.Name = marker.Name;
            info.Changeset = marker.FIdChangeset;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider, info);

            return info;
        }
    }
}
