/*
 * Walks a tree both ways: up to the parent, down by child index.
 */
namespace Codice.Utils
{
    public interface ITreeViewNode
    {
        ITreeViewNode GetParent();

        int GetChildrenCount();
        ITreeViewNode GetChild(int position);
        int GetChildPosition(ITreeViewNode child);
    }
}
