using System.Threading;

namespace Codice.Tree
{
    /// <summary>
    /// Process-wide source of declaration ids; every id it gives is new.
    /// </summary>
    public class Sequencer
    {
        public static Sequencer Get()
        {
            return mInstance;
        }

        public long GeId()
        {
            return Interlocked.Increment(ref mLastId);
        }

        long mLastId;

        static readonly Sequencer mInstance = new Sequencer();
    }
}
