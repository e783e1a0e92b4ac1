/*
 * Manages named links in a repository: they are created, deleted, renamed and looked up by id or
 * name, then attached to or detached from a pair of source and destination object ids. LinkObjects
 * returns a long and has an overload with explicit UTC ticks. LinkExists tests one pair, and
 * ExistsIntervalTo takes an initial, a final and a destination object.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces

{
    public interface ILinkHandler
    {
        LinkInfo CreateLink(RepId repId, LinkInfo info);
        void DeleteLink(RepId repId, long linkId);
        void RenameLink(RepId repId, long linkId, string newName);

        long LinkObjects(RepId repId, string linkName,
            long srcObjId, long dstObjId);

        long LinkObjects(RepId repId, string linkName,
            long srcObjId, long dstObjId, ulong utcTimeTicks);

        void UnlinkObjects(RepId repId, string linkName,
            long srcObjId, long dstObjId);

        LinkInfo GetLinkInfo(RepId repId, long linkId);
        LinkInfo GetLinkInfoByName(RepId repId, string lnkName);

        bool LinkExists(
            RepId repId, string lnkName, long srcObjId, long dstObjId);

        LinkInfo[] GetLinkList(RepId repId);

        bool ExistsIntervalTo(
            RepId repId, string lnkName,
            long initObj, long finalObj, long dstObj);
    }
}
