/*
 * Turns SEIDs into user names and names into SEIDs through the server security handler, running
 * each lookup with a null SEID through AuthenticatedCall. Names found for SEIDs are kept in a
 * per-instance cache, so a SEID is looked up at most once for as long as that resolver lives. The
 * batch form can run inside an organization's context, drops duplicate and null SEIDs, and returns
 * a map from each remaining SEID to its name.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class SeidNameResolver : ISeidNameResolver
    {
        /// <summary>
        /// A null SEID returns null without calling the server.
        /// </summary>
        public string ResolveSeidName(SEID seid)
        {
            if (seid == null)
                return null;

            return AuthenticatedCall.Run(
                null, () => ResolveSingleSeidName(seid));
        }

        public Dictionary<SEID, string> ResolveSeidNames(
            IEnumerable<SEID> seids)
        {
            // An empty organization runs the batch outside any organization context.
            return ResolveSeidNames(string.Empty, seids);
        }

        public Dictionary<SEID, string> ResolveSeidNames(
            string organization, IEnumerable<SEID> seids)
        {
            return AuthenticatedCall.RunForOrganization(
                organization,
                null,
                () =>
                {
                    Dictionary<SEID, string> result = new Dictionary<SEID, string>();

                    // Distinct keeps the Add below from throwing on repeated SEIDs, and null SEIDs
                    // are left out, so they have no key in the result.
                    foreach (SEID seid in seids.Distinct())
                    {
                        if (seid == null)
                            continue;

                        result.Add(seid, ResolveSingleSeidName(seid));
                    }

                    return result;
                });
        }

        public SEID ResolveSeidFromName(string name)
        {
            // Null or empty names return null without calling the server.
            if (string.IsNullOrEmpty(name))
                return null;

            return AuthenticatedCall.Run(
                null,
                () => mSecurityHandler.GetSEIDFromName(name, false));
        }

        private string ResolveSingleSeidName(SEID seid)
        {
            if (mSeidNameCache.TryGetValue(seid, out string name))
                return name;

            name = mSecurityHandler.GetNameFromSEID(seid);
            // Whatever the handler returns, including null, is cached and returned for later calls
            // with the same SEID.
            mSeidNameCache.Add(seid, name);

            return name;
        }

        readonly ISecurityHandler mSecurityHandler = (ISecurityHandler)ServiceGarage.Get()
                    .FindExternalService("SecurityHandler");

        readonly Dictionary<SEID, string> mSeidNameCache =
                    new Dictionary<SEID, string>();
    }
}
