/*
 * Adds up the bytes sent and received over client calls. BeginCall snapshots a connection's
 * counters and EndCall adds the difference to the total. GetTotal also counts the bytes of the
 * call still in progress. All three share one lock.
 */
namespace PlasticPipe.Client
{
    public class ClientTransportTotalTraffic
    {
        internal Traffic BeginCall(IClientConnection connection)
        {
            lock (mLock)
            {
                mCurrentConnection = connection;

                Traffic start = new Traffic(
                    connection.GetSentBytes(),
                    connection.GetRecvBytes());

                mCurrentConnStartTraffic = start;

                return start;
            }
        }

        internal void EndCall(IClientConnection conn, Traffic start)
        {
            lock (mLock)
            {
                // The delta uses the snapshot the caller passes in, not the stored one.
                mTotalTraffic.RecvBytes += conn.GetRecvBytes() - start.RecvBytes;
                mTotalTraffic.SentBytes += conn.GetSentBytes() - start.SentBytes;

                mCurrentConnection = null;
            }
        }

        public Traffic GetTotal()
        {
            lock (mLock)
            {
                if (mCurrentConnection == null)
                    return mTotalTraffic;

                // During a call, the live delta is added. For example, total sent 100, start
                // snapshot 500 and the connection now at 620 give 100 + 120 = 220.
                return new Traffic(
                    mTotalTraffic.SentBytes + (mCurrentConnection.GetSentBytes() - mCurrentConnStartTraffic.SentBytes),
                    mTotalTraffic.RecvBytes + (mCurrentConnection.GetRecvBytes() - mCurrentConnStartTraffic.RecvBytes));
            }
        }

        IClientConnection mCurrentConnection;
        Traffic mCurrentConnStartTraffic;
        Traffic mTotalTraffic;

        object mLock = new object();
    }
}
