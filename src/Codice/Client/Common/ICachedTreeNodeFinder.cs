/*
 * Declares one operation that clears a finder's cache.
 */
namespace Codice.Client.Common
{
    public interface ICachedTreeNodeFinder
    {
        void ClearCache();
    }
}
