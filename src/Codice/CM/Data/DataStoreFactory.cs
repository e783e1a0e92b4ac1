/*
 * Hands out the data, block, blob, ACL, owner, SEID and secured-path stores of the active backend:
 * the file-system datalayer when one is loaded, otherwise the SQL datalayer. Nothing is kept here,
 * so each call reflects the backend current at that moment. Because the backend check goes through
 * Datalayer.Fs(), any call made while Datalayer.Reload runs throws instead of returning a store.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class DataStoreFactory
    {
        public static IDataStore Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetDataStore();

            return Datalayer.Sql().GetDataStore();
        }

        public static IBlockDataStore GetBlockStore()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetBlockStore();

            return Datalayer.Sql().GetBlockStore();
        }

        public static IBlobStore GetBlobStore()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetBlobStore();

            return Datalayer.Sql().GetBlobStore();
        }

        public static IAclStore GetAclStore()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetAclStore();

            return Datalayer.Sql().GetAclStore();
        }

        public static IOwnerStore GetOwnerStore()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetOwnerStore();

            return Datalayer.Sql().GetOwnerStore();
        }

        public static ISeidStore GetSeidStore()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetSeidStore();

            return Datalayer.Sql().GetSeidStore();
        }

        public static ISecuredPathStore GetSecuredPathStore()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetSecuredPathStore();

            return Datalayer.Sql().GetSecuredPathStore();
        }
    }
}
