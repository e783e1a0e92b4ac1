/*
 * Turns the attribute realization row at the reader's current position into a
 * ReplicatedAttributeRealization for replication. It carries the source object id, the attribute
 * id, the value, the object id and the repository id, and the replication fields are then read
 * from the same row.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class AttributeRealizationReader
    {
        internal static ReplicatedAttributeRealization Read(
            RepId repId, CmDataReader cmreader)
        {
            // build internal attribute realization info
            AttributeRealization ar = ObjectManager.GetAttributeRealization(repId, cmreader);

            // Every value here comes from the row cmreader is positioned on, both through
            // ObjectManager and through ReadRepObjectInfo.
            ReplicatedAttributeRealization info = new ReplicatedAttributeRealization();
            info.SourceObject = ar.FIdSourceObject;
            info.AttributeId = ar.FIdAttribute;
            info.Value = ar.Value;
            info.Id = ar.ObjId;
            info.RepId = repId;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider, info);

            return info;
        }
    }
}
