/*
 * Turns a parsed object spec into the numeric id of the object it names within one repository,
 * acting as one user. GetObjectInfo picks a resolver by the spec's runtime type, and each resolver
 * asks the matching server handler for the object's info inside an AuthenticatedCall with the
 * stored SEID. GetObjectId then returns that info's Id. A null spec or an object that is not found
 * gives -1, while spec kinds this resolver does not serve throw INCORRECTSPEC.
 */
using System.Collections.Generic;
using Codice.Client.Common;
using Codice.Client.Common.Specs.Generators;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Find
{
    class FindSpecResolver : IObjectSpecResolver
    {
        internal FindSpecResolver(RepId repId, SEID seid)
        {
            mRepId = repId;
            mSeid = seid;
        }

        long IObjectSpecResolver.GetObjectId(ObjectSpec spec)
        {
            // -1 is the not-found value, used both for a null spec and for a lookup that finds
            // nothing.
            if (spec == null)
                return -1;

            RepObjectSpec repSpec = spec as RepObjectSpec;

            // Only repository-bound specs can be resolved; any other ObjectSpec is treated as an
            // error rather than a miss.
            if (repSpec == null)
                throw new CmException("INCORRECTSPEC", string.Empty);

            ObjectInRepInfo objInfo = GetObjectInfo(mRepId, repSpec, mSeid);

            if (objInfo != null)
                return objInfo.Id;

            return -1;
        }

        private static ObjectInRepInfo GetObjectInfo(RepId repId, RepObjectSpec spec, SEID seid)
        {
            // The type checks run in order and the first match wins. A spec that matches none of
            // them gives null, and GetObjectId then returns -1.
            if (spec is ChangesetSpec)
                return ResolveChangesetSpec(repId, (ChangesetSpec)spec, seid);

            if (spec is BranchSpec)
                return ResolveBranchSpec(repId, (BranchSpec)spec, seid);

            if (spec is MarkerSpec)
                return ResolveMarkerSpec(repId, (MarkerSpec)spec, seid);

            if (spec is ShelveSpec)
                return ResolveShelveSpec(repId, (ShelveSpec)spec, seid);

            if (spec is AttributeSpec)
                return ResolveAttributeSpec(repId, (AttributeSpec)spec, seid);

            if (spec is BaseRevSpec)
                return ResolveRevSpec(repId, (BaseRevSpec)spec, seid);

            if (spec is LinkEntitySpec)
                return ResolveLinkEntitySpec(repId, (LinkEntitySpec)spec, seid);

            // Item, link and user-link specs are refused with INCORRECTSPEC rather than reported
            // as not found.
            if (spec is ItemSpec)
                throw new CmException("INCORRECTSPEC", string.Empty);

            if (spec is SecuredPathSpec)
                return ResolveSecuredPathSpec(repId, (SecuredPathSpec)spec, seid);

            if (spec is LinkSpec)
                throw new CmException("INCORRECTSPEC", string.Empty);

            if (spec is UserLinkSpec)
                throw new CmException("INCORRECTSPEC", string.Empty);

            return null;
        }

        private static ChangesetInfo ResolveChangesetSpec(
            RepId repId, ChangesetSpec spec, SEID seid)
        {
            // A changeset given by GUID is looked up by that GUID; any other changeset spec is
            // looked up by its number.
            if (spec is GuidChangesetSpec)
            {
                return Queries.AuthenticatedCall.Run(
                    seid,
                    delegate ()
                    {
                        return GetItemHandler().GetChangesetInfo(
                            repId, ((GuidChangesetSpec)spec).csGuid);
                    });
            }

            return Queries.AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetItemHandler().GetChangesetInfo(repId, spec.csNumber);
                });
        }

        private static BranchInfo ResolveBranchSpec(RepId repId, BranchSpec spec, SEID seid)
        {
            return Queries.AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetBranchHandler().GetBranchInfoByName(
                        repId, spec.brName);
                });
        }

        private static MarkerInfo ResolveMarkerSpec(RepId repId, MarkerSpec spec, SEID seid)
        {
            return Queries.AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetMarkerHandler().GetMarkerInfoByName(
                        repId, spec.markerName);
                });
        }

        private static ChangesetInfo ResolveShelveSpec(RepId repId, ShelveSpec spec, SEID seid)
        {
            return Queries.AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    // Shelves are read through the changeset lookup with the number negated, so
                    // shelve 7 is requested as changeset -7.
                    return GetItemHandler().GetChangesetInfo(
                        repId, -spec.shNumber);
                });
        }

        private static AttributeInfo ResolveAttributeSpec(RepId repId, AttributeSpec spec, SEID seid)
        {
            return Queries.AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetAttributeHandler().GetAttributeInfoByName(
                        repId, spec.Name);
                });
        }

        /// <summary>
        /// A revision given by id is read directly by that id, and RevSpec forms are resolved by
        /// the item handler. Any other revision spec kind throws.
        /// </summary>
        private static RevisionInfo ResolveRevSpec(RepId repId, BaseRevSpec spec, SEID seid)
        {
            if (spec is RevIdUserRevSpec)
            {
                return Queries.AuthenticatedCall.Run(
                    seid,
                    delegate ()
                    {
                        return GetItemHandler().GetRevisionInfo(
                            repId, ((RevIdUserRevSpec)spec).RevisionId);
                    });
            }

            if (spec is RevSpec)
            {
                return Queries.AuthenticatedCall.Run(
                    seid,
                    delegate ()
                    {
                        return GetItemHandler().ResolveRevSpec(
                            repId, (RevSpec)spec);
                    });
            }

            throw new CmException("INCORRECTSPEC", string.Empty);
        }

        private static LinkInfo ResolveLinkEntitySpec(
            RepId repId, LinkEntitySpec spec, SEID seid)
        {
            return Queries.AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetLinkHandler().GetLinkInfoByName(repId, spec.lnkName);
                });
        }

        private static SecuredPathInfo ResolveSecuredPathSpec(
            RepId repId, SecuredPathSpec spec, SEID seid)
        {
            // The path, tag and branch list together filter the secured paths, with the branch ids
            // passed wrapped in a LongArray.
            IList<SecuredPathInfo> list = Queries.AuthenticatedCall.Run(
                seid,
                delegate ()
                {
                    return GetSecurityHandler().GetSecuredPaths(
                        repId, spec.path, spec.tag, new LongArray(spec.branches));
                });

            // A secured path spec has to pick out exactly one entry: two or more matches throw
            // PATH_SPEC_MULTIPLE_MATCHES, and no match gives null and so -1.
            if (list.Count > 1)
                throw new CmException("PATH_SPEC_MULTIPLE_MATCHES", spec.path);

            if (list == null || list.Count == 0)
                return null;

            return list[0];
        }

        /// <summary>
        /// Each handler is fetched by name from the server's service registry on every call and
        /// cast to its interface.
        /// </summary>
        private static IBranchHandler GetBranchHandler()
        {
            return (IBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        private static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        private static IMarkerHandler GetMarkerHandler()
        {
            return (IMarkerHandler)ServiceGarage.Get().FindExternalService("MarkerHandler");
        }

        private static IAttributeHandler GetAttributeHandler()
        {
            return (IAttributeHandler)ServiceGarage.Get().FindExternalService("AttributeHandler");
        }

        private static ISecurityHandler GetSecurityHandler()
        {
            return (ISecurityHandler)ServiceGarage.Get().FindExternalService("SecurityHandler");
        }

        private static ILinkHandler GetLinkHandler()
        {
            return (ILinkHandler)ServiceGarage.Get().FindExternalService("LinkHandler");
        }

        /// <summary>
        /// Both are fixed at construction: every lookup targets this repository and runs as this
        /// user.
        /// </summary>
        readonly RepId mRepId;
        readonly SEID mSeid;
    }
}
