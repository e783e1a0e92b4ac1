/*
 * Decides whether an exception from a SQL Server or Azure SQL call is transient. TimeoutException
 * always is; a SqlException is when any of its errors carries a number listed in the two enums
 * below, or EstablishConnectionError together with CONNECTION_FAILURE_STATE. Every other
 * exception, and a SqlException with no matching error, is not transient.
 */
using System;
using System.Data.SqlClient;

namespace Codice.CM.Data.SqlServerAzure
{
    public static class SqlServerAzureTransientError
    {
        public static bool IsTransientError(Exception ex)
        {
            if (ex is TimeoutException)
                return true;

            if (!(ex is SqlException))
                return false;

            SqlException sqlEx = (SqlException)ex;

            foreach (SqlError sqlError in sqlEx.Errors)
                if (IsSqlTransientError(sqlError))
                    return true;

            return false;
        }

        static bool IsSqlTransientError(SqlError error)
        {
            // Members are cast to int to compare with SqlError.Number; the enums give each listed
            // number a name.
            switch (error.Number)
            {
                case (int)ProcessNetLibErrorCode.ConnectionInitializationError:
                case (int)ProcessNetLibErrorCode.NetworkFunctionFailed:
                case (int)ProcessNetLibErrorCode.TcpProviderNotLoadedOrFound:
                case (int)ProcessNetLibErrorCode.EncryptionOrSslHandshakeFailure:
                case (int)ProcessNetLibErrorCode.PreLoginHandshakeInvalid:
                case (int)ProcessNetLibErrorCode.ConnectionBroken1:
                case (int)ProcessNetLibErrorCode.ExceptionNoConnection:
                case (int)ProcessErrorCode.DatabaseOnRecoveryProcess:
                case (int)ProcessErrorCode.DatabaseOnShutdown:
                case (int)ProcessErrorCode.InsufficentResources:
                case (int)ProcessErrorCode.DatabaseCurrentlyNotAvailable:
                case (int)ProcessErrorCode.QuotaExceeded:
                case (int)ProcessErrorCode.ServiceError:
                case (int)ProcessErrorCode.ResourceError1:
                case (int)ProcessErrorCode.ResourceError2:
                case (int)ProcessErrorCode.ResourceError3:
                case (int)ProcessErrorCode.ResourceError4:
                case (int)ProcessErrorCode.LimitIsReached:
                case (int)ProcessErrorCode.AdsDialogNoEndPoint:
                case (int)ProcessErrorCode.OwnerLoginNotValid:
                    return true;
                case (int)ProcessErrorCode.EstablishConnectionError:
                    // This number counts only with CONNECTION_FAILURE_STATE; any other state of it
                    // returns false.
                    return error.State == CONNECTION_FAILURE_STATE;
            }

            return false;
        }

        /// <summary>
        /// Values must equal SqlError.Number exactly; adding a member has no effect until a case
        /// for it is added to IsSqlTransientError.
        /// </summary>
        enum ProcessNetLibErrorCode
        {
            ConnectionInitializationError = 233,
            NetworkFunctionFailed = 10053,
            TcpProviderNotLoadedOrFound = -2,
            EncryptionOrSslHandshakeFailure = 20,
            PreLoginHandshakeInvalid = 10054,
            ConnectionBroken1 = 64,
            ExceptionNoConnection = 10060
        };

        enum ProcessErrorCode
        {
            DatabaseOnRecoveryProcess = 4221,
            DatabaseOnShutdown = 4060,
            InsufficentResources = 40197,
            DatabaseCurrentlyNotAvailable = 40613,
            QuotaExceeded = 40501,
            ServiceError = 40540,
            ResourceError1 = 49918,
            ResourceError2 = 49919,
            ResourceError3 = 49920,
            LimitIsReached = 10928,
            ResourceError4 = 10929,
            /// <summary>
            /// Not in the always-transient list; IsSqlTransientError also checks the error state
            /// for it.
            /// </summary>
            EstablishConnectionError = 18456,
            AdsDialogNoEndPoint = 40143,
            OwnerLoginNotValid = 18401
        }

        const int CONNECTION_FAILURE_STATE = 113;
    }
}
