/*
 * Pairs a key with a value; both are set by the constructor and are read-only outside it.
 */
namespace DatalayerFs.DataQueries.Replication
{
    struct TablePair<TKey, TValue>
    {
        internal TablePair(TKey key, TValue val)
        {
            Key = key;
            Value = val;
        }

        internal TKey Key { get; private set; }

        internal TValue Value { get; private set; }
    }
}
