/*
 * Reads and saves an organization's merge rules as an array.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.MergeRules
{
    public interface IStoreMergeRules
    {
        MergeRule[] Read(string organization);
        void Save(string organization, MergeRule[] mergeRules);
    }
}
