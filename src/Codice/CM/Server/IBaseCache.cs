/*
 * Defines a cache that exposes its name and an entry count, and that can be cleared.
 */
namespace Codice.CM.Server
{
    public interface IBaseCache
    {
        string GetName();
        CacheCount GetCount();
        void Clear();
    }
}
