/*
 * Lets a cache refresh its content when needed and returns a boolean result.
 */
namespace DatalayerFs.Caches
{
    public interface IUpdateCacheContent
    {
        bool UpdateContentIfNeeded();
    }
}
