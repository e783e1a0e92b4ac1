/*
 * Defines a lock with a blocking acquire, a try-acquire with a timeout in milliseconds, and
 * release.
 */
namespace Codice.CM.Server
{
    public interface ILock
    {
        void Acquire();
        bool TryAcquire(int timeoutMilliseconds);
        void Release();
    }
}
