/*
 * Builds a spec for any Xlink that includes both the link GUID and the changeset GUID. When the
 * relative flags are set, it writes relrepo or relserver in place of the repository name or
 * server.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Xlinks
{
    public class XlinkSpecGenerator
    {
        public static string GetSpec(Xlink xlink)
        {
            string xlinkType = xlink.Writable ? XlinkConstants.WRITABLE_XLINK
                : XlinkConstants.READONLY_XLINK;

            string repName = xlink.RelativeRepository ? XlinkConstants.RELATIVE_REPO
                : xlink.RepSpec.Name;

            string repserver = xlink.RelativeServer ? XlinkConstants.RELATIVE_SERVER
                : xlink.RepSpec.Server;

            // Example: a writable link with a relative repository gives "wxlink:" + GUID +
            // ":name:root:" + changeset GUID + "@relrepo@" + server.
            return string.Format("{0}{1}:{2}:{3}@{4}@{5}@{6}",
                xlinkType, xlink.GUID.ToString(), xlink.Name, xlink.Root, xlink.ChangesetGuid.ToString(),
                repName, repserver);
        }
    }
}
