/*
 * Asks whether an item, given by path and id, is loaded.
 */
namespace Codice.CM.Common.Merge
{
    internal interface IItemLoadedChecker
    {
        bool IsItemLoaded(string path, object itemId);
    }
}
