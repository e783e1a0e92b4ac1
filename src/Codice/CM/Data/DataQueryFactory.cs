/*
 * Hands out the query services of the active backend. Each method returns the file-system
 * datalayer's object when Datalayer.IsFsDatalayer is true, and the SQL datalayer's otherwise. The
 * check goes through Datalayer.Fs(), so every call throws while Datalayer.Reload is running.
 * Nothing is cached in this class, so each call sees the backend current at that moment.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class DataQueryFactory
    {
        public static IDataQuery Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetDataQuery();

            return Datalayer.Sql().GetDataQuery();
        }

        public static IBlobQuery GetBlobQuery()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetBlobQuery();

            return Datalayer.Sql().GetBlobQuery();
        }

        public static IAclQuery GetAclQuery()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetAclQuery();

            return Datalayer.Sql().GetAclQuery();
        }

        public static IOwnerQuery GetOwnerQuery()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetOwnerQuery();

            return Datalayer.Sql().GetOwnerQuery();
        }

        public static ISeidQuery GetSeidQuery()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetSeidQuery();

            return Datalayer.Sql().GetSeidQuery();
        }

        public static ISecuredPathQuery GetSecuredPathQuery()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetSecuredPathQuery();

            return Datalayer.Sql().GetSecuredPathQuery();
        }
    }
}
