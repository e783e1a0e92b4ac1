/*
 * Stores trigger definitions through the data store and query factories and runs deferred "after"
 * triggers. InitService registers this instance as the owner locator for SOTTrigger, so security
 * checks resolve a trigger's owner through GetOwnerFromSOT. Unless caches are disabled, it then
 * loads all triggers once per organization. Create, delete and update work on the slot formed by
 * trigger type, event type and position, which holds at most one trigger. ExecuteAfterTrigger
 * takes the pending data recorded under a transaction id, clears it, and runs the matching
 * add-item or check-in after triggers.
 */
using System;
using System.Security;
using System.Runtime.CompilerServices;
using System.Collections;

using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
	public class TriggerHandler : MarshalByRefObject, IChain, ITriggerHandler, ICmService, ISOTLocator
	{
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IChain Members

        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName != INTERFACE_NAME) return;
            if (mChained != null) return;
            mChained = (ITriggerHandler)dst;
        }

        #endregion

        #region ICmService Members

        public void SetGarage(ServiceGarage garage)
        {
        }

        /// <summary>
        /// The Synchronized attribute locks the instance, so concurrent calls cannot both register
        /// and load. mbIsInitialized turns later calls into no-ops until ShutdownService resets it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            SecurityManager.SecurityFactory.RegisterSotLocator(
                typeof(SOTTrigger),
                this);

            if (ServerConf.Get().AreCachesDisabled())
            {
                // With caches disabled, the service counts as initialized without loading
                // anything.
                mbIsInitialized = true;
                return;
            }

            OrganizationContext.ExecuteActionForAllOrganizations(
                InitOrganizationTriggersCache);
            mbIsInitialized = true;
        }
		#endregion

        #region ITriggerHandler Members
        public TriggerInfo CreateTrigger(TriggerInfo info)
        {
            SEID owner = CmCallContext.Current.GetUser();
            // Any Id or Owner sent by the client is overwritten. The new trigger belongs to the
            // calling user.
            info.Id = -1;
            info.Owner = owner;
            info.Position = GetTriggerPosition(info);

            // The security object creator persists the trigger and returns the stored TriggerInfo.
            TriggerInfo result = SecurityManager.SecurityFactory.GetObjectCreator().CreateTrigger(info);

            mLog.InfoFormat("Trigger {0} created by {1}", info.Type.ToString(), GetUserName());

            return result;
        }

        public void DeleteTrigger(TriggerInfo info)
        {
            TriggerInfo dbTrigger = GetTrigger(info.Type, info.EventType, info.Position);
            if (dbTrigger == null)
                throw new CmException("TRIGGER_NOT_EXISTS");

            DataStoreFactory.Get().DeleteRepositoriesTrigger(dbTrigger);

            mLog.Info("Trigger deleted by " + GetUserName());
        }

        public void UpdateTrigger(TriggerInfo info)
        {
            TriggerInfo currentTrigger = GetTrigger(info.Type, info.EventType, info.Position);
            // An update is refused only when a different trigger occupies the target slot. Keeping
            // the trigger in its own slot, or moving it to an empty slot, passes this check.
            if (currentTrigger != null && currentTrigger.Id != info.Id)
            {
                throw new CmException("TRIGGER_INVALID_POSITION",
                    info.EventType.ToString(), info.Type.ToString());
            }

            // The trigger is saved under the repository server's ACL id.
            long aclId = DataQueryFactory.GetAclQuery().GetRepositoryServerAcl().AclId;

            DataStoreFactory.Get().SaveRepositoriesTrigger(info, aclId);
        }

        public TriggerInfo GetTrigger(EnumTriggerType type, EnumTriggerEventType subtype, int position)
        {
            return DataQueryFactory.Get().GetTrigger(type, subtype, position);
        }

        public TriggerInfo[] GetTriggerList(EnumTriggerType type, EnumTriggerEventType subtype)
        {
            return DataQueryFactory.Get().GetTriggers(type, subtype);
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public TriggerInfo[] GetFullTriggerList()
        {
            return DataQueryFactory.Get().GetAllTriggers();
        }

        #endregion

        #region ISOTLocator Members

        public SEID GetOwnerFromSOT(SOT sot)
        {
            // The SOT is cast to SOTTrigger, and the owner is null when no trigger has that id.
            TriggerInfo trigger = DataQueryFactory.Get().GetTrigger(((SOTTrigger)sot).ObjId);
            return (trigger != null) ? trigger.Owner : null;
        }

        #endregion

        public void ExecuteAfterTrigger(System.Guid trId)
        {
            IList pendingTrData = PendingTriggerCache.Get().GetPendingTriggerData(trId);
            // The entry is cleared before the null check, so the pending data for a transaction is
            // read at most once.
            PendingTriggerCache.Get().CleanPendingTriggerData(trId);
                        
            if (pendingTrData == null)
                return;

            // Asserts that after triggers run under the implicit transaction or under no
            // transaction.
            CheckImplicitTransaction();

            foreach (object currentTrData in pendingTrData)
            {
                if (currentTrData == null)
                {
                    mLog.InfoFormat("Trigger for transaction: {0} not found!", trId.ToString());
                    continue;
                }

                if (currentTrData is TriggerAddData)
                {
                    TriggerAddData trDataAdd = (TriggerAddData)currentTrData;

                    TriggerManager.RunAddItemAfterTriggers(
                        trDataAdd.RepId, trDataAdd.BrId, trDataAdd.Items, 
                        trDataAdd.Comment);

                    continue;
                }

                if (currentTrData is TriggerCheckInData)
                {
                    TriggerCheckInData trDataCheckIn = (TriggerCheckInData)currentTrData;

                    // Check-in after triggers run with an empty pending merge link array.
                    TriggerManager.RunCheckInTriggers(
                        trDataCheckIn.RepId, trDataCheckIn.BrId, 
                        EnumTriggerEventType.after, trDataCheckIn.Items, 
                        trDataCheckIn.Changesets, trDataCheckIn.Comment,
                        new Common.Merge.PendingMergeLink[0]);                       
                }
            }            
        }

        int GetTriggerPosition(TriggerInfo info)
        {
            // A position of zero or less means "append": the data query layer supplies the next
            // free position for this type and event.
            if (info.Position <= 0)
                return DataQueryFactory.Get().GetNextTriggerPosition(info.Type, info.EventType);

            // A positive position is kept only if the slot is empty. For example, asking for
            // position 2 when a trigger already sits there throws TRIGGER_INVALID_POSITION.
            TriggerInfo dbTrigger = GetTrigger(info.Type, info.EventType, info.Position);

            if (dbTrigger == null)
                return info.Position;

            throw new CmException("TRIGGER_INVALID_POSITION",
                info.EventType.ToString(), info.Type.ToString());
        }

        /// <summary>
        /// Gives an empty string when there is no caller and "Unknown" when the caller's SEID has
        /// no Data.
        /// </summary>
        string GetUserName()
        {
            SEID user = CmCallContext.Current.GetUser();

            if (user == null)
                return string.Empty;

            if (user.Data == null)
                return "Unknown";

            return user.Data;
        }

        void CheckImplicitTransaction()
        {
            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            bool bImplicitTransaction = 
                trId.Equals(Constants.IMPLICIT_TRANSACTION) ||
                trId.Equals(Constants.NO_TRANSACTION);

            CmAssert.AssertTrue(bImplicitTransaction);
        }

        void InitializeTriggersCacheFromDatabase()
        {
            // Under the IsCloud2 configuration, nothing is loaded.
            if (ServerConf.Get().IsCloud2())
                return;

            try
            {
                // The returned triggers are discarded; the call is made only for its effect on the
                // data query layer. Failures are logged, not thrown, so one failure does not stop
                // initialization.
                DataQueryFactory.Get().GetAllTriggers();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error loading the triggers. Error: {0}",
                    ex.Message);
            }
        }

        void InitOrganizationTriggersCache(string organization)
        {
            // The call context captured here is put back after the transacted run, so each
            // organization's pass ends with the caller's context. A null context is not restored.
            CmCallContext callContext = CmCallContext.Current.Get();

            try
            {
                ExecuteServerTransactedCall.Run(
                    InitializeTriggersCacheFromDatabase);
            }
            finally
            {
                if (callContext != null)
                    CmCallContext.Current.Set(callContext);
            }
        }

        /// <summary>
        /// Guards InitService against repeated runs and is reset by ShutdownService.
        /// </summary>
        bool mbIsInitialized = false;
        ITriggerHandler mChained = null;
        static readonly ILog mLog = LogManager.GetLogger("Trigger");

        const string INTERFACE_NAME = "ITriggerHandler";
    }
}
