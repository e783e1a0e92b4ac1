/*
 * Manages repository attributes and their values on objects, working directly against the data
 * layer with no permission checks of its own. Reads go through DataQueryFactory, writes through
 * DataStoreFactory or the security object creator, and each successful change writes an audit
 * entry. Attribute names are kept unique per repository. Adding a value to an object either
 * updates the existing value or creates a new one. The chained handler and the initialization flag
 * are stored but never read by the attribute operations.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace Codice.CM.Server
{

    public class AttributeHandler :
        MarshalByRefObject,
        IChain,
        IAttributeHandler,
        ICmService
    {
        private IAttributeHandler mChained = null;
        bool mbIsInitialized = false;

        #region MarshalByRefObject methods

        /// <summary>
        /// Returning null gives this remoted object no lease, so remoting keeps it alive for as
        /// long as the host process runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion


        #region IChain methods

        /// <summary>
        /// Only the first object offered under the exact name "IAttributeHandler" is kept, and
        /// later calls are ignored. The cast throws InvalidCastException if that object does not
        /// implement the interface.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IAttributeHandler"
                && mChained == null)
                mChained = (IAttributeHandler)dst;
        }

        #endregion

        #region ICmService methods

        public void SetGarage(ServiceGarage garage)
        {
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent calls see the flag consistently; a
        /// second call returns at once.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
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

        #region IAttributeHandler methods

        public AttributeInfo CreateAttribute(
            RepId repId,
            AttributeInfo info)
        {
            // The name check and the creation are separate calls, so uniqueness depends on nothing
            // else creating the same name between them.
            try
            {
                AttributeInfo exists = DataQueryFactory.Get().GetAttributeInfo(repId, info.Name);
                if (exists != null)
                    throw new CmException("ATT_ALREADY_EXISTS", info.Name);

                AttributeInfo ainfo =
                    SecurityManager.SecurityFactory.GetObjectCreator().CreateAttribute(
                        repId, info.Name, info.Comment,
                        CmCallContext.Current.GetAuthor());

                Audit.Log.Write(Audit.OperationType.Creation,
                    repId, "New attribute: '{0}' ({1})", ainfo.Name, ainfo.Id);
                return ainfo;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("{0}\n{1}", e.Message, e.StackTrace);
                throw;
            }
        }

        public void DeleteAttribute(
            RepId repId,
            long attributeId)
        {
            mLog.Debug("Deleting attribute");

            // The attribute is read before deletion because the audit entry needs its name, which
            // cannot be read afterwards.
            AttributeInfo info = DataQueryFactory.Get().GetAttributeInfo(repId, attributeId);

            DataStoreFactory.Get().DeleteAttributeFull(repId, attributeId);

            // The delete runs even when no attribute matched, but then no audit entry is written.
            if (info == null)
                return;

            Audit.Log.Write(Audit.OperationType.Deletion,
                repId, "Attribute deleted: '{0}' ({1})",
                info.Name, attributeId);
        }

        public System.Collections.IList
            GetAttributeRealizationForObjects(
                RepId repId, System.Collections.IList objIds)
        {
            mLog.Debug("GetAttributeRealizationForObjects");

            List<long> ids = new List<long>(objIds.Count);
            // Each element is unboxed as long, so the list must hold boxed longs; a boxed int such
            // as 5 throws InvalidCastException here.
            foreach (long id in objIds)
                ids.Add(id);

            return DataQueryFactory.Get().FindAttributeRealizationForObjects(repId, ids);
        }

        public IList<AttributeRealizationInfo>
            GetAttributeRealizationForObjects(
                RepId repId,
                string attribute,
                IList<long> objIds)
        {
            return DataQueryFactory.Get().FindAttributeRealizationForObjects(
                repId,
                attribute,
                new List<long>(objIds));
        }

        public IList<AttributeRealizationInfo> GetAttributeRealizationForValues(
            RepId repId,
            string attribute,
            IList<string> values)
        {
            return DataQueryFactory.Get().FindAttributeRealizationForValues(
                repId,
                attribute,
                new List<string>(values));
        }

        public void RenameAttribute(
            RepId repId,
            long attributeId,
            string newName)
        {
            // Checked before the attribute lookup, so renaming an attribute to its own current
            // name throws ATT_ALREADY_EXISTS.
            AttributeInfo exists = DataQueryFactory.Get().GetAttributeInfo(repId, newName);
            if (exists != null)
                throw new CmException("ATT_ALREADY_EXISTS", newName);

            AttributeInfo info = DataQueryFactory.Get().GetAttributeInfo(repId, attributeId);

            // A missing attribute is ignored silently: nothing is renamed and nothing is audited.
            if (info == null)
                return;

            DataStoreFactory.Get().RenameAttribute(repId, attributeId, newName);

            Audit.Log.Write(Audit.OperationType.Update,
                repId, "Attribute '{0}' renamed to '{1}' ({2})",
                info.Name, newName, attributeId);
        }

        public void AddAttributesToObjects(
            RepId repId,
            long attributeId,
            LongArray objectIds,
            string[] attributeValues)
        {
            // The two arrays are read in step: value i goes to object i, so attributeValues needs
            // at least as many entries as objectIds.
            for (int i = 0; i < objectIds.Length; i++)
            {
                AddAttributeToObject(repId, attributeId,
                    objectIds.Data[i], attributeValues[i]);
            }
        }

        public void DeleteAttributeFromObject(
            RepId repId,
            long objectId,
            long attributeId)
        {
            AttributeRealizationInfo atrInfo =
                DataQueryFactory.Get().FindAttributeRealizationForObject(repId, attributeId, objectId);

            // Unlike DeleteAttribute, a missing value on the object is an error rather than a
            // silent no-op.
            if (atrInfo == null)
                throw new CmException("ATTR_NOT_FOUND");

            AttributeInfo info = DataQueryFactory.Get().GetAttributeInfo(repId, attributeId);

            // The value is removed by its own realization id, not by the attribute and object
            // pair.
            DataStoreFactory.Get().RemoveAttributeRealization(repId, atrInfo.Id);

            if (info == null)
                return;

            Audit.Log.Write(Audit.OperationType.Deletion,
                repId,
                "Attribute '{0}' ({1}) removed from object {2}. Value was '{3}'",
                info.Name, info.Id, atrInfo.SourceObject.Id, atrInfo.Value);
        }

        public AttributeInfo GetAttributeInfo(RepId repId, long attributeId)
        {
            return DataQueryFactory.Get().GetAttributeInfo(repId, attributeId);
        }

        public AttributeInfo GetAttributeInfoByName(RepId repId, string attributeName)
        {
            return DataQueryFactory.Get().GetAttributeInfo(repId, attributeName);
        }

        public System.Collections.IList GetValuesForAttribute(RepId repId, string attributeName)
        {
            mLog.Debug("GetValuesForAttribute");
            return DataQueryFactory.Get().GetValuesForAttribute(repId, attributeName);
        }


        #endregion

        /// <summary>
        /// Works as an upsert. If the object already has a value for the attribute, that value is
        /// overwritten and its timestamp refreshed. Otherwise a new value is created under the
        /// caller's author, so one object carries at most one value per attribute through this
        /// path.
        /// </summary>
        void AddAttributeToObject(
            RepId repId,
            long attributeId,
            long objectId,
            string attributeValue)
        {
            AttributeInfo info = DataQueryFactory.Get().GetAttributeInfo(repId, attributeId);
            AttributeRealizationInfo atrInfo = DataQueryFactory.Get().FindAttributeRealizationForObject(repId, attributeId, objectId);

            if (atrInfo != null)
            {
                DataStoreFactory.Get().UpdateAttributeRealization(repId, atrInfo.Id, attributeValue, SystemDateTime.GetDateTime());

                Audit.Log.Write(Audit.OperationType.Update,
                    repId,
                    "Attribute '{0}' ({1}) updated on object {2}. New value: {3}",
                info.Name, info.Id, atrInfo.SourceObject.Id, attributeValue);
                return;
            }

            SecurityManager.SecurityFactory.GetObjectCreator().CreateAttributeRealization(
                repId,
                attributeId,
                objectId,
                attributeValue,
                CmCallContext.Current.GetAuthor());

            Audit.Log.Write(Audit.OperationType.Creation,
                repId,
                "Attribute '{0}' ({1}) added to object {2}. Value: {3}",
            info.Name, info.Id, objectId, attributeValue);
        }

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger(typeof(MarkerHandler));
    }
}
