/*
 * Reports whether all paths, or one given path, are visible.
 */
namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public interface IPathVisibilityChecker
    {
        bool AreAllPathsVisible();

        bool IsPathVisible(string path);
    }
}
