/*
 * Lists the entries of a directory through a pluggable IFsNodeReader and looks up single entries
 * by name. The parameterless constructor uses the default reader, and the other constructor
 * rejects null. GetFsNodeFromPath splits a path into directory and file name, lists the directory
 * and scans it linearly. GetNodesHashed builds a dictionary for repeated lookups through the
 * dictionary overload of FindFsNode. Lookups that find nothing return FsNode.Missing rather than
 * null.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public class FsReader : IFsReader 
    {
        public FsReader() : this(FsNodeReaders.DefaultFsNodeReader.GetDefaultReader()) { }

        public FsReader(IFsNodeReader reader) 
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            mDirNodesReader = reader;
        }

        public IList<FsNode> GetNodes(string directory) 
        {
            return mDirNodesReader.GetDirectoryChildren(directory);
        }

        /// <summary>
        /// For "a/b/c.txt", the directory "a/b" is listed and "c.txt" is searched for in it. The
        /// whole directory is read on every call.
        /// </summary>
        public FsNode GetFsNodeFromPath(string path)
        {
            string fileName = Path.GetFileName(path);
            string directory = Path.GetDirectoryName(path);

            IList<FsNode> fsNodes = GetNodes(directory);
            return FindFsNode(fsNodes, fileName);
        }

        /// <summary>
        /// Names are compared with PathHelper.IsSameName and the first match wins. A null list
        /// gives Missing.
        /// </summary>
        public FsNode FindFsNode(IList<FsNode> fsNodes, string name)
        {
            if (fsNodes == null)
                return FsNode.Missing;

            foreach (FsNode fsNode in fsNodes)
            {
                if (PathHelper.IsSameName(fsNode.Name, name))
                    return fsNode;
            }
            return FsNode.Missing;
        }

        /// <summary>
        /// Matching uses whatever comparer the dictionary was built with. GetNodesHashed supplies
        /// PathHelper's path comparer.
        /// </summary>
        public FsNode FindFsNode(Dictionary<string, FsNode> fsNodes, string name)
        {
            if (fsNodes == null || fsNodes.Count == 0)
                return FsNode.Missing;

            FsNode result;
            if (fsNodes.TryGetValue(name, out result))
                return result;

            return FsNode.Missing;
        }

        /// <summary>
        /// A null listing stays null, while an empty one gives an empty dictionary. When two
        /// entries share a name under the comparer, the indexer keeps the later one instead of
        /// throwing.
        /// </summary>
        public Dictionary<string, FsNode> GetNodesHashed(string directory) 
        {
            IList<FsNode> fsNodes = GetNodes(directory);
            if (fsNodes == null)
                return null;

            if (fsNodes.Count == 0)
                return new Dictionary<string, FsNode>(0);

            var result = new Dictionary<string, FsNode>(
                fsNodes.Count, PathHelper.GetPathComparer());

            foreach (FsNode fsNode in fsNodes)
                result[fsNode.Name] = fsNode;
            return result;
        }

        IFsNodeReader mDirNodesReader;

        public interface IFsNodeReader
        {
            IList<FsNode> GetDirectoryChildren(string directory);
        }
    }

}
