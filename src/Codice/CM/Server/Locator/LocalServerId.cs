/*
 * Gives each organization an in-memory random GUID, created on first request and reused for the
 * life of this instance. A null organization shares the entry of the empty string, and every
 * lookup and insert happens under one lock.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Locator
{
    internal class LocalServerId : ServerId.IProvider
    {
        public Guid GetServerId(string organization)
        {
            lock (mSyncLock)
            {
                organization = organization ?? string.Empty;

                if (!mOrganizationsIds.TryGetValue(organization, out var organizationId))
                {
                    organizationId = System.Guid.NewGuid();

                    mOrganizationsIds[organization] = organizationId;
                }

                return organizationId;
            }
        }

        object mSyncLock = new object();
        Dictionary<string, Guid> mOrganizationsIds =
            new Dictionary<string, Guid>();
    }
}
