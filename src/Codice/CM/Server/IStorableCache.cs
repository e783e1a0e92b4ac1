/*
 * Defines a cache that can save its contents and load all of them back.
 */
namespace Codice.CM.Server
{
    public interface IStorableCache
    {
        void Save();
        void LoadAll();
    }
}
