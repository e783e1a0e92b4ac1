/*
 * Represents a unit of scheduled work, run by calling Execute.
 */
namespace Codice.CM.Server
{
    public interface IScheduledActivity
    {
        void Execute();
    }
}
