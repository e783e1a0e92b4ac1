/*
 * Maps a source object's long id to its Guid.
 */
using System;

namespace Codice.CM.Server.Replication
{
    internal interface ISourceChangesetIdToGuidResolver
    {
        Guid GetGuidFromSourceObjectId(long srcObjId);
    }
}
