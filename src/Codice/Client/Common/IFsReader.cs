/*
 * Reads file system nodes, either the entries of a directory or the single node at a path.
 */
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public interface IFsReader
    {
        IList<FsNode> GetNodes(string directory);

        FsNode GetFsNodeFromPath(string path);
    }
}
