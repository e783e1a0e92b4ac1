/*
 * Resolves an xlink's repository and changeset, filling relative server or repository parts from a
 * parent given either as RepositoryInfo or as RepositorySpec. Repository lookups go to
 * RepositorySpecResolverProvider and changeset GUID lookups go to ChangesetGuidResolverProvider. A
 * ClientXlink with a ChangesetId other than -1 skips the GUID lookup. One lazily created instance
 * is shared through Get.
 */
using System;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    /*
     * XlinkResolver solves the repspec, chansetset id and combination of them
     * of a xlink taking into account the parent repository info/spec.
     *
     * In order to call the different methods some optional second repository parameter
     * has to be passed if the xlink's repository or server is relative.
     */
    public class XlinkResolver : IXlinkResolver
    {
        XlinkResolver() { }
        public static XlinkResolver Get()
        {
            if (mInstance == null)
            {
                mInstance = new XlinkResolver();
            }

            return mInstance;
        }

        /// <summary>
        /// An absolute xlink or a ClientXlink looks up its own RepSpec. A fully relative xlink
        /// reuses parentRepInfo with no lookup. A partly relative xlink merges parts of both and
        /// looks up the result.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            if (HasValidRepositorySpec(xlink))
                return GetRepInfo(xlink.RepSpec);

            if (xlink.RelativeServer && xlink.RelativeRepository)
                return parentRepInfo;

            RepositorySpec solvedRepSpec = BuildSolvedRepositorySpec(
                xlink,
                parentRepInfo);

            return GetRepInfo(solvedRepSpec);
        }

        /// <summary>
        /// Unlike the RepositoryInfo overload, this one performs a lookup even when both parts are
        /// relative.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(
            Xlink xlink,
            RepositorySpec parentRepSpec)
        {
            RepositorySpec solvedRepSpec = GetValidRepositorySpec(
                xlink,
                parentRepSpec);

            return GetRepInfo(solvedRepSpec);
        }

        public long GetChangesetId(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            long result;

            // A stored ChangesetId is used when present; otherwise the repository is resolved and
            // the xlink's ChangesetGuid is looked up in it.
            if (TryGetClientXlinkChangesetId(xlink, out result))
                return result;

            RepositoryInfo repInfo = GetRepositoryInfo(xlink, parentRepInfo);

            return GetChangesetId(repInfo, xlink.ChangesetGuid);
        }

        public long GetChangesetId(
            Xlink xlink,
            RepositorySpec parentRepSpec)
        {
            long result;

            if (TryGetClientXlinkChangesetId(xlink, out result))
                return result;

            RepositoryInfo repInfo = GetRepositoryInfo(xlink, parentRepSpec);

            return GetChangesetId(repInfo, xlink.ChangesetGuid);
        }

        /// <summary>
        /// The repository is already known here, so only the GUID lookup remains.
        /// </summary>
        public long GetChangesetId(
            RepositoryInfo repInfo,
            Xlink xlink)
        {
            long result;

            if (TryGetClientXlinkChangesetId(xlink, out result))
                return result;

            return GetChangesetId(repInfo, xlink.ChangesetGuid);
        }

        public long GetChangesetId(
            RepositoryInfo repInfo,
            Guid csetGuid)
        {
            return ChangesetGuidResolverProvider.Get().GetChangesetId(repInfo, csetGuid);
        }

        /// <summary>
        /// A ClientXlink is returned as is, not cloned. Other xlinks are cloned and given a
        /// resolved RepSpec and ChangesetId. Later calls then take that RepSpec directly, because
        /// HasValidRepositorySpec accepts any ClientXlink.
        /// </summary>
        public ClientXlink ConvertXlinkToClientXlink(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            if (xlink is ClientXlink)
                return (ClientXlink)xlink;

            ClientXlink result = ClientXlink.Clone(xlink);

            result.RepSpec = GetValidRepositorySpec(
                xlink,
                parentRepInfo);

            result.ChangesetId = GetChangesetId(
                xlink,
                parentRepInfo);

            return result;
        }

        public ClientXlink ConvertXlinkToClientXlink(
            Xlink xlink,
            RepositorySpec parentRepSpec)
        {
            if (xlink is ClientXlink)
                return (ClientXlink)xlink;

            ClientXlink result = ClientXlink.Clone(xlink);

            result.RepSpec = GetValidRepositorySpec(
                xlink,
                parentRepSpec);

            result.ChangesetId = GetChangesetId(
                xlink,
                parentRepSpec);

            return result;
        }

        /// <summary>
        /// True when neither the server nor the repository is relative, or for any ClientXlink.
        /// </summary>
        public bool HasValidRepositorySpec(Xlink xlink)
        {
            if (!xlink.RelativeRepository && !xlink.RelativeServer)
                return true;

            if (xlink is ClientXlink)
                return true;

            return false;
        }

        /// <summary>
        /// parenRepSpec is read only when the xlink is relative, so it may be null for an absolute
        /// xlink or a ClientXlink.
        /// </summary>
        public RepositorySpec GetValidRepositorySpec(
            Xlink xlink,
            RepositorySpec parenRepSpec)
        {
            if (HasValidRepositorySpec(xlink))
                return xlink.RepSpec;

            return BuildSolvedRepositorySpec(
                xlink,
                parenRepSpec.Name,
                parenRepSpec.Server);
        }

        public RepositorySpec GetValidRepositorySpec(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            if (HasValidRepositorySpec(xlink))
                return xlink.RepSpec;

            return BuildSolvedRepositorySpec(
                xlink,
                parentRepInfo.Name,
                parentRepInfo.Server);
        }

        RepositorySpec BuildSolvedRepositorySpec(
            Xlink xlink,
            RepositoryInfo parentRepInfo)
        {
            return BuildSolvedRepositorySpec(
                xlink,
                parentRepInfo.Name,
                parentRepInfo.Server);
        }

        /// <summary>
        /// Each part is taken on its own. For example, a relative-server xlink to repository 'lib'
        /// under parent 'main' on 'srv' yields name 'lib' and server 'srv'.
        /// </summary>
        RepositorySpec BuildSolvedRepositorySpec(
            Xlink xlink,
            string parentRepName,
            string parentRepServer)
        {
            RepositorySpec result = new RepositorySpec();

            result.Name = xlink.RelativeRepository ?
                parentRepName :
                xlink.RepSpec.Name;

            result.Server = xlink.RelativeServer ?
                parentRepServer :
                xlink.RepSpec.Server;

            return result;
        }

        /// <summary>
        /// -1 marks an unset ChangesetId, and csetId is -1 whenever this returns false.
        /// </summary>
        bool TryGetClientXlinkChangesetId(Xlink xlink, out long csetId)
        {
            csetId = -1;

            ClientXlink clientXlink = xlink as ClientXlink;

            if (clientXlink == null)
                return false;

            if (clientXlink.ChangesetId == -1)
                return false;

            csetId = clientXlink.ChangesetId;
            return true;
        }

        RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
        }

        static XlinkResolver mInstance;
    }
}
