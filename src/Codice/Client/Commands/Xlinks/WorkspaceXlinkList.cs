/*
 * Indexes workspace xlinks both by path and by mount id in two dictionaries that Add fills
 * together, so a link can be found either way. Both lookups return null when the key is absent.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Mount;

namespace Codice.Client.Commands.Xlinks
{
    public class WorkspaceXlinkList
    {
        public void Add(WorkspaceXlink xlink)
        {
             // Indexer assignment replaces an entry with the same key instead of throwing; a null
             // Path or MountId throws ArgumentNullException.
             mListByPath[xlink.Path] = xlink;
             mListById[xlink.MountId] = xlink;
        }

        public WorkspaceXlink GetByPath(string cmpath)
        {
            WorkspaceXlink xlink;

            if (mListByPath.TryGetValue(cmpath, out xlink))
                return xlink;

            return null;
        }

        public WorkspaceXlink GetById(MountPointId mountId)
        {
            WorkspaceXlink xlink;

            if (mListById.TryGetValue(mountId, out xlink))
                return xlink;

            return null;
        }

        /// <summary>
        /// Checks only the path index.
        /// </summary>
        public bool IsEmpty()
        {
            return mListByPath.Count == 0;
        }

        public List<WorkspaceXlink> GetXLinksList()
        {
            // Returns a new list, so callers may change it without affecting the index.
            List<WorkspaceXlink> result = new List<WorkspaceXlink>(mListByPath.Values);
            return result;
        }

        Dictionary<string, WorkspaceXlink> mListByPath = new Dictionary<string, WorkspaceXlink>();
        Dictionary<MountPointId, WorkspaceXlink> mListById = new Dictionary<MountPointId, WorkspaceXlink>();
    }
}
