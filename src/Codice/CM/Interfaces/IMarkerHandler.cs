/*
 * Manages markers in a repository: existence check, creation with optional UTC ticks, deletion,
 * renaming, lookup by id or name, and listing. MarkChangeset attaches an existing marker id to a
 * changeset id.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IMarkerHandler
    {
        bool CheckMarkerExists(RepId repId, MarkerInfo mkInfo);
        MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo);
        MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo, ulong utcTimeTicks);
        void DeleteMarker(RepId repId, long markerId);
        void RenameMarker(RepId repId, long markerId, string newName);
        void MarkChangeset(RepId repId, long markerId, long csetId);
        MarkerInfo GetMarkerInfo(RepId repId, long markerId);
        MarkerInfo GetMarkerInfoByName(RepId repId, string markerName);
        MarkerInfo[] GetMarkerList(RepId repId);
    }
}
