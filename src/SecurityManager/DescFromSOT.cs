/*
 * Builds short text descriptions of security objects for log and error messages, optionally
 * reporting the repository id they refer to.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    // Description of an object, to be used in messages, trace, etc
    internal class DescFromSOT
    {
        private DescFromSOT() { }

        internal static string GetDesc(SOT obj)
        {
            RepId repId;

            return GetDesc(obj, out repId);
        }

        internal static string GetDesc(SOT obj, out RepId repId)
        {
            repId = RepId.Invalid;

            if (obj is SOTRepositoryServer)
            {
                return "repserver";
            }

            if (obj is SOTRepository)
            {
                repId = ((SOTRepository)obj).RepId;
                return "rep:" + ((SOTRepository)obj).RepId.ToString();
            }

            if (obj is SOTRepObject)
            {
                SOTRepObject sotrepobject = (SOTRepObject)obj;

                repId = sotrepobject.RepId;
                long objId = sotrepobject.ObjId;
                return string.Format("id:{0}@rep:{1}",objId,repId);
            }

            if (obj is SOTTrigger)
            {
                return "reptrigger:" + ((SOTTrigger)obj).ObjId.ToString();
            }

            if (obj is SOTPath)
            {
                return "path:" + ((SOTPath)obj).Path;
            }

            return string.Empty;
        }
    }
}
