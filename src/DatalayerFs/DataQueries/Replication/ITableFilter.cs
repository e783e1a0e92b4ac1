/*
 * Filters rows passed by reference, producing a key and value pair when a row matches.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries.Replication
{
    interface ITableFilter<Key, Value>
    {
        bool IsEmpty { get; }

        bool Matches(ref IdGuidRow idguid, out TablePair<Key, Value> pair);
    }
}
