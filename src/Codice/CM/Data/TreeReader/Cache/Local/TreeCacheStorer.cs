/*
 * Saves the root trees of a TreeLocalCache to disk and loads them back into the per-repository
 * caches. Each root tree becomes one file named tree-{repId}-{revId} in the treecache folder under
 * the server path, with an organization subfolder when one is set. LoadAll parses the repository
 * id back from that file name. Both directions reject cloud servers and use BinaryFormatter over
 * SerializedTreeNode.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace Codice.CM.Data.TreeReader.Cache.Local
{
    public class TreeCacheStorer
    {
        #region Public methods

        public static void SaveTreeCache(IBaseCache c)
        {
            if (ServerConf.Get().IsCloud1())
                throw new NotSupportedException("The local tree cache is not supported on cloud.");

            CreateCacheDir();

            TreeLocalCache cache = c as TreeLocalCache;

            // GetRootTrees returns a copy, so the cache is not locked while files are written.
            // FileMode.Create overwrites any file left for the same revision.
            foreach (TreeNode node in cache.GetRootTrees())
            {
                string saveFile = Path.Combine(GetStoragePath(), string.Format("tree-{0}-{1}",
                    node.RevInfo.RepId, node.RevInfo.Id));

                SaveTree(saveFile, node);
            }
        }

        public static void LoadAll(ConnectionConfig config)
        {
            if (ServerConf.Get().IsCloud1())
                throw new NotSupportedException("The local tree cache is not supported on cloud.");

            string storagePath = GetStoragePath();
            // A missing folder means nothing was saved, so loading does nothing.
            if (!Directory.Exists(storagePath)) return;

            string[] files = Directory.GetFiles(storagePath, "tree-*");
            foreach (string file in files)
            {
                // For tree-3-120 the parts are tree, 3 and 120, which gives repository 3. The
                // revision id comes from the deserialized tree itself.
                string[] parts = Path.GetFileName(file).Split(new char[] { '-' });
                RepId repId = new RepId { Id = (uint)long.Parse(parts[1]) };
                TreeNode node = LoadTree(file);
                if (node != null)
                {
                    // SaveRootTree applies its usual filters, so trees of recently deleted
                    // changesets, trees of changeset 0, and all trees when the limit is zero are
                    // not cached.
                    TreeLocalCache c = TreeLocalCache.Get(config, repId);
                    c.SaveRootTree(node);
                }
            }
        }
        #endregion

        #region Serialization methods

        static void SaveTree(string file, TreeNode tree)
        {
            SerializedTreeNode data = new SerializedTreeNode(tree.RevInfo.RepId, tree);
            data.InitializeForAgregation();

            using (FileStream targetFile = new FileStream(file, FileMode.Create))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(targetFile, data);
            }
        }

        static TreeNode LoadTree(string fileName)
        {
            using (FileStream targetFile = new FileStream(fileName, FileMode.Open))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                SerializedTreeNode data =
                    formatter.Deserialize(targetFile) as SerializedTreeNode;

                return data.Data;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Without an organization, every tree goes straight into the treecache folder.
        /// </summary>
        static string GetStoragePath()
        {
            string path = System.IO.Path.Combine(ServerPath.Get(), TREE_CACHES_FOLDER);

            string organizationId = OrganizationContext.GetCurrentOrganization();
            if (string.IsNullOrEmpty(organizationId))
                return path;

            return System.IO.Path.Combine(path, organizationId);
        }

        static void CreateCacheDir()
        {
            string storagePath = GetStoragePath();
            if (Directory.Exists(storagePath))
                return;

            Directory.CreateDirectory(storagePath);
        }
        #endregion

        #region Constants

        const string TREE_CACHES_FOLDER = "treecache";
        #endregion
    }
}
