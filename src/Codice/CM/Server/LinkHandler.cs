/*
 * Server-side link service. It creates, deletes and renames link definitions, and it records or
 * removes link realizations, which join a source object to a destination object under a named
 * link. Reads go through DataQueryFactory. Writes go through DataStoreFactory or the security
 * object creator, which takes the author from the current call context. Linking returns an
 * existing realization's id instead of adding a second one. Merge-family link names have their
 * endpoints checked by type before a realization is created.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using SecurityManager;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class LinkHandler : MarshalByRefObject, IChain, ILinkHandler, ICmService
    {
        /// <summary>
        /// Returning null gives the remoting object an infinite lease, so it is not collected while
        /// clients hold proxies.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Only the first ILinkHandler target is kept; later calls and other interface names leave
        /// it unchanged.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "ILinkHandler" && mChained == null)
            {
                mChained = (ILinkHandler)dst;
            }
        }

        public void SetGarage(ServiceGarage garage)
        {
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent callers see a single switch to
        /// initialized; no other setup happens here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public LinkInfo CreateLink(RepId repId, LinkInfo info)
        {
            CmAssert.CheckForNullParams(new object[] { info });
            // Only the name and comment of info are used, and an empty Guid is passed on to the
            // creator; a null info is rejected by the assert first.
            return DoCreateLink(repId, info.Name, info.Comment, System.Guid.Empty);
        }

        /// <summary>
        /// Static so other server code can create links without a handler instance; the author
        /// comes from CmCallContext.Current, so it needs a current call context.
        /// </summary>
        public static LinkInfo DoCreateLink(
            RepId repId, string linkName, string comment, System.Guid guid)
        {
            return SecurityFactory.GetObjectCreator().CreateLink(
                repId, linkName, comment, guid, CmCallContext.Current.GetAuthor());
        }

        public void DeleteLink(RepId repId, long linkId)
        {
            // The existence check turns an unknown id into LK_NOT_FOUND before DeleteLinkFull
            // runs.
            if (DataQueryFactory.Get().FindLinkById(repId, linkId) == null)
                throw new CmException("LK_NOT_FOUND", linkId);

            DataStoreFactory.Get().DeleteLinkFull(repId, linkId);
        }

        public void RenameLink(RepId repId, long linkId, string newName)
        {
            if (DataQueryFactory.Get().FindLinkById(repId, linkId) == null)
                throw new CmException("LK_NOT_FOUND", linkId);

            // Any link holding newName blocks the rename, this same link included, so renaming a
            // link to its current name throws LK_ALREADY_EXISTS.
            if (DataQueryFactory.Get().FindLinkByName(repId, newName) != null)
                throw new CmException("LK_ALREADY_EXISTS", newName);

            DataStoreFactory.Get().RenameLink(repId, linkId, newName);
        }

        public long LinkObjects(RepId repId, String linkName,
            long srcObjId, long dstObjId)
        {
            // Zero ticks is passed as the time when the caller gives none.
            return LinkObjects(
                repId, linkName, srcObjId, dstObjId, 0);
        }

        public long LinkObjects(RepId repId, String linkName,
            long srcObjId, long dstObjId, ulong utcTimeTicks)
        {
            LinkRealizationInfo realizationInfo =
                DataQueryFactory.Get().FindLinkRealization(
                    repId, srcObjId, dstObjId, linkName);

            // An existing realization for this link between these two objects is returned as is,
            // so a repeated call yields the same id.
            if (realizationInfo != null)
                return realizationInfo.Id;

            return DoLinkObjects(
                repId, linkName, srcObjId, dstObjId, utcTimeTicks);
        }

        /// <summary>
        /// Unlike LinkObjects, this does not look for an existing realization before creating one.
        /// </summary>
        public static long DoLinkObjects(
            RepId repId, string lnkName, long srcObj, long dstObj)
        {
            return DoLinkObjects(repId, lnkName, srcObj, dstObj, 0);
        }

        static long DoLinkObjects(
            RepId repId, string lnkName, long srcObj, long dstObj, ulong utcTimeTicks)
        {
            LinkInfo linkInfo =
                DataQueryFactory.Get().FindLinkByName(repId, lnkName);

            // The name is resolved to the link's id, which the new realization refers to.
            if (linkInfo == null)
                throw new CmException("LK_NOT_FOUND", new object[] { lnkName });

            AssertMergeObjectsAreChangesets(linkInfo.Name, repId, srcObj, dstObj);

            return SecurityFactory.GetObjectCreator().CreateLinkRealization(
                repId, linkInfo.Id, srcObj, dstObj, utcTimeTicks, CmCallContext.Current.GetAuthor());
        }

        /// <summary>
        /// Endpoint rules are chosen by link name; names outside the two groups below pass with no
        /// check.
        /// </summary>
        static void AssertMergeObjectsAreChangesets(string linkName, RepId repId, long srcObj, long dstObj)
        {
            // Both ends must map to changesets, e.g. a merge from object 10 to object 20 needs
            // both ids to find a ChangesetInfo.
            if (linkName == "cherrypick" ||
                linkName == "cherrypicksubtractive" ||
                linkName == "merge" ||
                linkName == "interval")
            {
                ChangesetInfo srcchset =
                    DataQueryFactory.Get().FindChangesetByObjectId(repId, srcObj);

                ChangesetInfo dstchset =
                    DataQueryFactory.Get().FindChangesetByObjectId(repId, dstObj);

                if (srcchset == null || dstchset == null )
                {
                    throw new CmException("ERROR_LINKING_MERGE_NO_CHANGESET", new object[] { dstObj });
                }

                return;
            }

            // For the interval cherry-pick variants the source is itself a realization: it must
            // belong to the interval link, and the destination must be a changeset.
            if (linkName == "intervalcherrypick" ||
                linkName == "intervalcherrypicksubtractive")
            {
                LinkRealizationInfo linkInfo =
                    DataQueryFactory.Get().FindLinkRealizationInfoByObjectId(repId, srcObj);
                if (linkInfo.LinkName != "interval")
                {
                    throw new CmException("ERROR_LINKING_MERGE_NO_LINK", new object[] { dstObj });
                }

                ChangesetInfo dstchset =
                    DataQueryFactory.Get().FindChangesetByObjectId(repId, dstObj);
                if (dstchset == null)
                {
                    throw new CmException("ERROR_LINKING_MERGE_NO_CHANGESET", new object[] { dstObj });
                }

                return;
            }
        }

        /// <summary>
        /// True when dstObj is already the target of an lnkName realization whose source is an
        /// interval realization recorded between initObj and finalObj.
        /// </summary>
        public bool ExistsIntervalTo(RepId repId, string lnkName, long initObj,
            long finalObj, long dstObj)
        {
            List<LinkRealizationInfo> links =
                DataQueryFactory.Get().FindLinkRealizationsToObj(repId, dstObj, lnkName);
            if (links == null || links.Count == 0)
                return false;

            List<LinkRealizationInfo> initIntervals =
                DataQueryFactory.Get().FindLinkRealizations(repId, initObj, finalObj, "interval");
            if (initIntervals == null || initIntervals.Count == 0)
                return false;

            foreach (LinkRealizationInfo link in links)
            {
                foreach (LinkRealizationInfo interval in initIntervals)
                {
                    // The interval realization's own id is compared with the link's source object
                    // id. Example: interval realization 7 from 3 to 5, plus an lnkName realization
                    // from 7 to dstObj, gives true.
                    if (link.SourceObject.Id == interval.Id)
                        return true;
                }
            }

            return false;
        }

        public void UnlinkObjects(RepId repId, String linkName,
            long srcObjId, long dstObjId)
        {
            LinkRealizationInfo realizationInfo =
                DataQueryFactory.Get().FindLinkRealization(
                    repId, srcObjId, dstObjId, linkName);

            // Unlinking a pair that is not linked throws LK_NOT_FOUND with the link name rather
            // than doing nothing.
            if (realizationInfo == null)
                throw new CmException("LK_NOT_FOUND", linkName);

            DataStoreFactory.Get().RemoveLinkRealization(repId, realizationInfo.Id);
        }

        public LinkInfo GetLinkInfo(RepId repId, long linkId)
        {
            return DataQueryFactory.Get().FindLinkById(repId, linkId);
        }

        public LinkInfo GetLinkInfoByName(RepId repId, string linkName)
        {
            return DataQueryFactory.Get().FindLinkByName(repId, linkName);
        }

        public LinkInfo[] GetLinkList(RepId repId)
        {
            return DataQueryFactory.Get().GetLinkList(repId).ToArray();
        }

        public bool LinkExists(RepId repId, string lnkName, long srcObjId,
            long dstObjId)
        {
            // Same lookup LinkObjects uses, so true here means LinkObjects would return the
            // existing id.
            return DataQueryFactory.Get().FindLinkRealization(
                    repId, srcObjId, dstObjId, lnkName) != null;
        }

        ILinkHandler mChained = null;

        private bool mbIsInitialized = false;
    }
}
