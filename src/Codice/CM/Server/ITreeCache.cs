/*
 * Stores and fetches a revision Guid keyed by a long object id.
 */
using System;

namespace Codice.CM.Server
{
    public interface ITreeCache
    {
        Guid GetRevisionGuid(long objectId);

        void SetRevisionGuid(long objectId, Guid guid);
    }
}
