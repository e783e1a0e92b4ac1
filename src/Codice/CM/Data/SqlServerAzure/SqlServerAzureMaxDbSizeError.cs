/*
 * Detects MAX_SIZE_ERROR_NUMBER among the errors of a SqlException and wraps such exceptions in an
 * AZURE_MAX_DB_SIZE CmException naming the current organization.
 */
using System;
using System.Data.SqlClient;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.SqlServerAzure
{
    internal static class SqlServerAzureMaxDbSizeError
    {
        internal static bool IsMaxSizeError(Exception ex)
        {
            if (!(ex is SqlException))
                return false;

            SqlException sqlEx = (SqlException)ex;

            // A SqlException can carry several errors; any one match is enough, and
            // non-SqlException input is never a match.
            foreach (SqlError err in sqlEx.Errors)
                if (err.Number == MAX_SIZE_ERROR_NUMBER)
                    return true;

            return false;
        }

        internal static Exception BuildMaxDbSizeCmException(Exception ex)
        {
            return new CmException(ex, "AZURE_MAX_DB_SIZE",
                OrganizationContext.GetCurrentOrganization());
        }

        const int MAX_SIZE_ERROR_NUMBER = 40544;
    }
}
