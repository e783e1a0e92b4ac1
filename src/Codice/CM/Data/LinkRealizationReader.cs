/*
 * Turns link realization rows into ReplicatedLinkRealization entries holding the link, source and
 * destination ids. Any row whose id is already in the collection given at construction is skipped.
 * A skipped row returns null, and a null collection skips nothing.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal class LinkRealizationReader
    {
        internal LinkRealizationReader(
            ICollection<long> addedLinkReals)
        {
            mAddedLinkReals = addedLinkReals;
        }

        internal ReplicatedLinkRealization Read(RepId repId, CmDataReader cmreader)
        {
            // build internal linkrealization info
            LinkRealization lr = ObjectManager.GetLinkRealization(repId, cmreader);

            // This collection works as an exclusion list: an id found here returns null. That is
            // the reverse of ItemReader's inclusion filter.
            if (mAddedLinkReals != null &&
                mAddedLinkReals.Contains(lr.ObjId))
                return null;

            ReplicatedLinkRealization info = new ReplicatedLinkRealization();
            info.RepId = repId;
            info.Id = lr.ObjId;
            info.LinkId = lr.FIdLink;
            info.SrcId = lr.FIdSourceObject;
            info.DstId = lr.FIdDestinationObject;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider, info);

            return info;
        }

        ICollection<long> mAddedLinkReals;
    }
}
