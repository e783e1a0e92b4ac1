/*
 * Wraps another ITriggerHandler and adds permission checks in front of it. Chain accepts the inner
 * handler once. The service lifecycle calls are forwarded only when that inner handler also
 * implements ICmService. Creating a trigger needs mktrigger on the repository server, deleting
 * needs rmtrigger on the stored trigger, and updating needs rename. Read calls drop every trigger
 * the caller lacks view permission on. When no inner handler is chained, most calls return null or
 * do nothing.
 */
using System;
using System.Collections;

using Codice.CM.Interfaces;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class SecuredTriggerHandler : MarshalByRefObject, IChain, ITriggerHandler, ICmService
    {
        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so it is not collected
        /// while clients hold references to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IChain Members

        public void Chain(object dst, string interfaceName)
        {
            // Only a target offered under the "ITriggerHandler" name is accepted.
            if (interfaceName != INTERFACE_NAME) return;
            // The first accepted target wins, and later Chain calls are ignored.
            if (mChained != null) return;

            mChained = (ITriggerHandler)dst;
        }

        #endregion

        #region ICmService Members

        public void SetGarage(ServiceGarage garage)
        {
            if (mChained is ICmService)
                ((ICmService)mChained).SetGarage(garage);
        }

        public void InitService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        #endregion

        #region ITriggerHandler Members

        public TriggerInfo CreateTrigger(TriggerInfo info)
        {
            // The check runs before forwarding, so a denied caller gets a security ACL exception
            // and nothing is created.
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepServerPermission(
                Permissions.mktrigger))
            {
                throw SecurityManager.SecurityHandler.NewSecurityAclException(
                    new SOTRepositoryServer(), Permissions.mktrigger.ToString());
            }

            if (mChained != null)
                return mChained.CreateTrigger(info);

            return null;
        }

        public void DeleteTrigger(TriggerInfo info)
        {
            // The permission is checked against the Id of the trigger stored at that type, event
            // and position slot, not the Id carried in info. If that slot is empty, no check is
            // made before forwarding.
            TriggerInfo trigger = mChained.GetTrigger(
                info.Type, info.EventType, info.Position);

            if (trigger != null)
                CheckTriggerPermission(trigger.Id, Permissions.rmtrigger);

            if (mChained != null) mChained.DeleteTrigger(info);
        }

        public void UpdateTrigger(TriggerInfo info)
        {
            if (mChained == null) return;
            // The check uses the Id supplied by the caller.
            CheckTriggerPermission(info.Id, Permissions.rename);
            mChained.UpdateTrigger(info);
        }

        void CheckTriggerPermission(long trgId, Permissions permission)
        {
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckTriggerPermission(trgId, permission))
            {
                throw SecurityManager.SecurityHandler.NewSecurityAclException(
                    new SOTRepositoriesTrigger(trgId), permission.ToString());
            }
        }

        public TriggerInfo GetTrigger(EnumTriggerType types, EnumTriggerEventType subtype, int position)
        {
            if (mChained == null) return null;

            TriggerInfo trigger = mChained.GetTrigger(types, subtype, position);

            if (trigger == null) return null;

            // Wrapping the single result reuses FilterTriggers, so a trigger the caller may not
            // view is reported as null, as if it did not exist.
            TriggerInfo[] triggers = FilterTriggers(new TriggerInfo[] { trigger });

            if (triggers.Length == 0) return null;

            return triggers[0];
        }

        public TriggerInfo[] GetTriggerList(EnumTriggerType types, EnumTriggerEventType subtype)
        {
            if (mChained != null)
                return FilterTriggers(mChained.GetTriggerList(types, subtype));

            return null;
        }

        public TriggerInfo[] GetFullTriggerList()
        {
            if (mChained != null)
                return FilterTriggers(mChained.GetFullTriggerList());

            return null;
        }

        public void ExecuteAfterTrigger(System.Guid trId)
        {
            if (mChained == null)
                return;

            mChained.ExecuteAfterTrigger(trId);
        }

        #endregion

        /// <summary>
        /// Builds a new array that holds only the triggers the current caller may view. A null list
        /// gives an empty array, so GetTriggerList and GetFullTriggerList return an empty array,
        /// not null, when the inner handler returns null.
        /// </summary>
        TriggerInfo[] FilterTriggers(IList triggers)
        {
            if (triggers == null)
                return new TriggerInfo[0];

            ArrayList filteredTriggers = new ArrayList(triggers);

            // Iterating backwards means RemoveAt never shifts an element that has not been visited
            // yet.
            for (int aux = filteredTriggers.Count - 1; aux >= 0; aux--)
            {
                TriggerInfo trigger = filteredTriggers[aux] as TriggerInfo;

                if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckTriggerPermission(
                    trigger.Id, Permissions.view))
                {
                    filteredTriggers.RemoveAt(aux);
                }
            }

            // The typed ToArray call yields a TriggerInfo[] rather than object[].
            return (TriggerInfo[])filteredTriggers.ToArray(typeof(TriggerInfo));
        }

        ITriggerHandler mChained;

        const string INTERFACE_NAME = "ITriggerHandler";
    }
}
