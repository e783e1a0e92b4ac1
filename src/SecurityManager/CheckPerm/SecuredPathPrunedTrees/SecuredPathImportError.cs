/*
 * Holds the error text for an import that is blocked by hidden repository paths.
 */
namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public static class SecuredPathImportError
    {
        public const string Message =
            "You don't have permissions to view parts of the repository, " +
            "so you can't perform an import operation";
    }
}
