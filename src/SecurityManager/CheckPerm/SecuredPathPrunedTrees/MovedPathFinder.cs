using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    /// <summary>
    /// This class finds source and destination item paths for a moved.
    /// When a moved is done, if the destination path has secured permissions but the
    /// source path not, the destination change won't be shown in source side neither
    /// in destination side (because the original parent folder has not the same permissions
    /// that the moved destination directory) and the source won't be shown in source
    /// side either in destination side (same reason).
    /// In order to find out that the change is from a directory without secured permissions
    /// to a directory with secured permissions in destination side and the other way around
    /// in source side, this class use the secured paths of the current branch to find out
    /// if the destination path match with a secured path and then find out the source
    /// path by getting the rev info of the destination path using the original tree
    /// parent directory (located in the first item node of the source change tree).
    /// </summary>
    public class MovedPathFinder
    {
      /// <summary>
      /// Walks from the moved destination node back up to the root, building the path the item had
      /// before the move. Returns null when the item is not a moved destination in the tree or its
      /// chain of parents breaks.
      /// </summary>
      public string GetSourcePath(long itemId)
      {
          TreeMovedNode node;
          if (!mDstMovedByItemId.TryGetValue(itemId, out node))
              return null;
  
          TreeMovedNode srcNode = node.GetSource();

          string path = srcNode.Name;
          ChangedNode itemNode = srcNode;
  
          // At each step the parent comes from the map that matches how the node entered the tree.
          // Moved sources and deleted nodes keep their own maps, so their parent is the one they
          // had in the original tree.
          while (itemNode != null)
          {
              Dictionary<object, ChangedNode> parentByItemId = mParentByItemId;

              if (itemNode.MovedSrc)
                   parentByItemId = mSrcParentByItemId;
           
              // Deleted is checked after MovedSrc, so a node flagged as both is resolved through
              // the deleted map.
              if (itemNode.Deleted)
                  parentByItemId = mDeletedParentByItemId;

              if (!parentByItemId.TryGetValue(itemNode.ItemId, out itemNode))
                  return null;
    
              // root
              if (itemNode == null)
                  return path;

              // When an ancestor was itself moved, the climb continues from that ancestor's source
              // node, so the path follows the original tree.
              if (itemNode.MovedDst)
                  itemNode = ((TreeMovedNode)itemNode).GetSource();
  
              path = itemNode.Name + '/' + path;
          }
          return path;
      }
  
      /// <summary>
      /// Builds the path after the move, using only the destination-side parent map. Returns null
      /// for items that are not moved destinations.
      /// </summary>
      public string GetDestinationPath(long itemId)
      {
          TreeMovedNode node;
          if (!mDstMovedByItemId.TryGetValue(itemId, out node))
              return null;
  
          string path = node.Name;
          ChangedNode itemNode = node;
          while (itemNode != null)
          {
              if (!mParentByItemId.TryGetValue(itemNode.ItemId, out itemNode))
                  return null;
    
              // root
              if (itemNode == null)
                  return path;
    
              path = itemNode.Name + '/' + path;
          }
          return path;
      }
  
      private MovedPathFinder() { }

      public static MovedPathFinder Build(ChangedNode chgTree)
      {
          MovedPathFinder result = new MovedPathFinder();
          result.Initialize(chgTree);
          return result;
      }

      /// <summary>
      /// Breadth-first walk that fills the parent maps. The root maps to null, and the lookups
      /// treat a null parent as the stop point.
      /// </summary>
      void Initialize(ChangedNode tree)
      {
          if (tree == null)
              return;

          Queue<ChangedNode> pendingNodes = new Queue<ChangedNode>();
          pendingNodes.Enqueue(tree);

          mParentByItemId.Add(tree.ItemId, null);

          while (pendingNodes.Count > 0)
          {
              ChangedNode chgNode = pendingNodes.Dequeue();

              if (chgNode.MovedDst)
              {
                  TreeMovedNode movedNode = (TreeMovedNode)chgNode;

                  // Keyed by the revision's item id, which is the id that GetSourcePath and
                  // GetDestinationPath receive. A duplicate id makes Add throw.
                  mDstMovedByItemId.Add(movedNode.RevInfo.ItemId, movedNode);
              }

              if (!chgNode.HasChildren)
                  continue;

              foreach (ChangedNode childNode in chgNode.Children)
              {
                  // Moved-source children are not queued, so nothing below them is walked; only
                  // their parent is recorded.
                  if (childNode.MovedSrc)
                  {
                      mSrcParentByItemId.Add(childNode.ItemId, chgNode);
                      continue;
                  }

                  // Deleted children are still queued so that their own children get parents, but
                  // they are kept out of the main parent map.
                  pendingNodes.Enqueue(childNode);

                  if (childNode.Deleted)
                  {
                      mDeletedParentByItemId.Add(childNode.ItemId, chgNode);
                      continue;
                  }

                  mParentByItemId.Add(childNode.ItemId, chgNode);
              }
          }
      }

      Dictionary<object, ChangedNode> mParentByItemId = new Dictionary<object, ChangedNode>();
      Dictionary<long, TreeMovedNode> mDstMovedByItemId = new Dictionary<long, TreeMovedNode>();
      Dictionary<object, ChangedNode> mSrcParentByItemId = new Dictionary<object, ChangedNode>();
      Dictionary<object, ChangedNode> mDeletedParentByItemId = new Dictionary<object, ChangedNode>();
    }
}
