/*
 * A client xlink tied to a workspace location, adding its path, relative path, mount id and parent
 * item id.
 */
using Codice.Client.Commands.Mount;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.Client.Commands.Xlinks
{
    public class WorkspaceXlink : ClientXlink
    {
        public string Path;
        public string RelativePath;
        public MountPointId MountId = null;
        public long ParentItemId = -1;

        /// <summary>
        /// Copies Path and the ClientXlink fields; RelativePath, MountId and ParentItemId are not
        /// copied.
        /// </summary>
        public void Copy(WorkspaceXlink dstXlink)
        {
            dstXlink.Path = Path;
            base.Copy(dstXlink);
        }
    }
}
