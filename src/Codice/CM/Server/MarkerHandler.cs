/*
 * Serves label (marker) operations on a repository. Lookups go through the query factory, writes
 * go through the data store, and creation goes through the security object creator; every write
 * then adds an audit entry. Creation and rename look up the target name first and refuse
 * duplicates, and creation and re-pointing check that the changeset exists before writing. The
 * handler holds a chained IMarkerHandler and an initialized flag, but its marker methods work
 * directly against the data layer.
 */
using System;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Interfaces;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class MarkerHandler : System.MarshalByRefObject, IChain, IMarkerHandler, ICmService
    {
        #region IChain Members

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so it is not collected
        /// while clients hold proxies to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Stores the target only under the IMarkerHandler interface name, and only the first time;
        /// later calls leave the chained handler unchanged.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IMarkerHandler" && mChained == null)
                mChained = (IMarkerHandler)dst;
        }
        #endregion

        #region ICmService Members
        public void SetGarage(ServiceGarage garage)
        {
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent callers set the flag once; a second
        /// call returns without change.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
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
        #endregion

        #region IMarkerHandler

        public MarkerInfo CreateMarker(
            RepId repId, MarkerInfo mkInfo)
        {
            // Forwards to the three-argument overload with 0 as the time ticks, so all of its
            // checks still run.
            return CreateMarker(repId, mkInfo, 0);
        }

        public bool CheckMarkerExists(RepId repId, MarkerInfo mkInfo)
        {
            MarkerInfo mk = DataQueryFactory.Get().FindMarkerByName(repId, mkInfo.Name);
            return mk != null;
        }

        public MarkerInfo CreateMarker(
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks)
        {
            // Name uniqueness is checked first, so a duplicate fails with MK_ALREADY_EXISTS before
            // any changeset lookup or write happens.
            if (CheckMarkerExists(repId, mkInfo))
                throw new CmException("MK_ALREADY_EXISTS", mkInfo.Name);

            //If we are going to set a marker to an
            //already deleted changeset exception goes here

            if (mkInfo.Changeset != -1)
                ExistingCsetChecker.CheckChangesetExists(repId,
                    mkInfo.Changeset, "CHANGESET_DOESNTEXIST");

            // The author comes from the current call context, and a changeset of -1 has skipped
            // the existence check above. The returned MarkerInfo, not the input, supplies the id
            // and changeset that are logged below.
            MarkerInfo result = SecurityManager.SecurityFactory.GetObjectCreator(
                ).CreateMarker(repId, mkInfo.Name, mkInfo.Changeset, mkInfo.Comment,
                utcTimeTicks, CmCallContext.Current.GetAuthor());

            Codice.Audit.Log.Write(Codice.Audit.AuditCategory.LABELS, repId, "New label: {0} ({1}) applied to changeset {2}", result.Name, result.Id, result.Changeset);

            return result;
        }

        public void DeleteMarker(RepId repId, long markerId)
        {
            log.Debug("Deleting marker");

            // The marker is read before it is deleted, so the audit entry can still show its name
            // and id once the row is gone.
            MarkerInfo mkInfo = DataQueryFactory.Get().FindMarkerById(repId, markerId);

            DataStoreFactory.Get().DeleteMarkerFull(repId, markerId);

            Codice.Audit.Log.Write(Codice.Audit.AuditCategory.DELETIONS, repId, "Label deleted: '{0}' ({1})", mkInfo.Name, mkInfo.Id);
        }

        public void RenameMarker(RepId repId, long markerId, string newName)
        {
            // The new name is checked before anything else. The old record is read before renaming
            // so the audit entry shows the previous name.
            MarkerInfo checkerMk = DataQueryFactory.Get().FindMarkerByName(repId, newName);
            if (checkerMk != null)
                throw new CmException("MK_ALREADY_EXISTS", newName);

            MarkerInfo mk = DataQueryFactory.Get().FindMarkerById(repId, markerId);

            DataStoreFactory.Get().RenameMarker(repId, markerId, newName);

            Codice.Audit.Log.Write(Codice.Audit.AuditCategory.LABELS, repId, "Label '{0}' renamed to '{1}' ({2})", mk.Name, newName, markerId);
        }

        public void MarkChangeset(RepId repId, long markerId, long csetId)
        {
            MarkerInfo mk = DataQueryFactory.Get().FindMarkerById(repId, markerId);

            // A missing marker fails with LB_NOT_FOUND before the changeset is checked, so nothing
            // is written in either failure case.
            if (mk == null)
                throw new CmException("LB_NOT_FOUND");

            ExistingCsetChecker.CheckChangesetExists(repId, csetId,
                "CHANGESET_DOESNTEXIST");

            DataStoreFactory.Get().UpdateMarkerChangeset(repId, mk.Id, csetId);

            Codice.Audit.Log.Write(Codice.Audit.AuditCategory.LABELS, repId, "Label '{0}' ({1}) applied to changeset {2}", mk.Name, mk.Id, csetId);
        }

        public MarkerInfo GetMarkerInfo(RepId repId, long markerId)
        {
           return DataQueryFactory.Get().FindMarkerById(repId, markerId);
        }

        public MarkerInfo GetMarkerInfoByName(
            RepId repId, string markerName)
        {
            return DataQueryFactory.Get().FindMarkerByName(repId, markerName);
        }

        public MarkerInfo[] GetMarkerList(RepId repId)
        {
            System.Collections.Generic.List<MarkerInfo> markers =
                DataQueryFactory.Get().GetMarkerList(repId);
            // Returns null rather than an empty array when there are no markers, so callers must
            // handle null.
            if (markers == null || markers.Count == 0)
                return null;
            return markers.ToArray();
        }
        #endregion

        IMarkerHandler mChained;
        bool mbIsInitialized;

        private static readonly ILog log = LogManager.GetLogger(typeof(MarkerHandler));
    }
}
