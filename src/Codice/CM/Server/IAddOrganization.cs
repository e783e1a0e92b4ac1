/*
 * Registers a new organization under an unsigned 32-bit id and a name.
 */
using System;

namespace Codice.CM.Server
{
    public interface IAddOrganization
    {
        void Add(UInt32 id, string organizationName);
    }
}
