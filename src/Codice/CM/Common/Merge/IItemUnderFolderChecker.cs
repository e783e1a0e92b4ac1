/*
 * Asks whether an item, given by path and id, lies under the folder with the given id.
 */
namespace Codice.CM.Common.Merge
{
    internal interface IItemUnderFolderChecker
    {
        bool IsItemUnderFolder(string itemPath, object itemId, object folderItemId);
    }
}
