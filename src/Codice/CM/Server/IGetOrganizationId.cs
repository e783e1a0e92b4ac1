/*
 * Resolves an organization name to its numeric id, either directly or with the Try pattern.
 */
using System;

namespace Codice.CM.Server
{
    public interface IGetOrganizationId
    {
        UInt32 GetOrganizationId(string organizationName);
        bool TryGetOrganizationId(string organizationName, out UInt32 orgId);
    }
}
