/*
 * Puts permission checks in front of another attribute handler and forwards each call to it. The
 * inner handler arrives through Chain, and until then every operation returns null or does
 * nothing. Lifecycle calls go straight to the inner handler when it is a service. Creating
 * requires mkattr on the repository. Deleting, renaming and reading attribute info check the
 * attribute's own permissions. Adding or removing a value checks the branch that owns the target
 * object. Lookups of values and realizations are forwarded without checks in this class.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;


namespace Codice.CM.Server
{
    public class SecuredAttributeHandler :
        System.MarshalByRefObject,
        IChain,
        IAttributeHandler,
        ICmService
    {
        private IAttributeHandler mChained = null;

        #region MarshalByRefObject methods

        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion

        #region IChain methods

        /// <summary>
        /// Only the first object offered under "IAttributeHandler" becomes the inner handler; later
        /// calls are ignored.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IAttributeHandler"
                && mChained == null)
                mChained = (IAttributeHandler) dst;
        }

        #endregion

        /// <summary>
        /// Checks a permission on a single repository object. When the check fails, the exception
        /// comes from the security handler's throw helper.
        /// </summary>
        void CheckPermission(
            RepId repId,
            long objId,
            Permissions permission)
        {
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectPermission(repId, objId, permission))
            {
                SecurityManager.SecurityHandler.ThrowSecurityAclException(repId, objId, permission.ToString());
            }
        }

        /// <summary>
        /// Checks a permission at repository scope, which is used for creation because no attribute
        /// object exists yet.
        /// </summary>
        void CheckRepositoryPermission(
            RepId repId,
            Permissions permission)
        {
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(repId, permission))
            {
                throw SecurityManager.SecurityHandler.NewSecurityAclException(new SOTRepository(repId), permission.ToString());
            }
        }

        #region ICmService methods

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

        #region IAttributeHandler methods

        public AttributeInfo CreateAttribute(
            RepId repId,
            AttributeInfo attInfo)
        {
            if (mChained == null)
                return null;

            // The permission is checked before forwarding, so a refused caller never reaches the
            // inner handler.
            CheckRepositoryPermission(repId, Permissions.mkattr);

            return mChained.CreateAttribute(repId, attInfo);
        }

        public void DeleteAttribute(
            RepId repId,
            long attributeId)
        {
            if (mChained == null) return;

            CheckPermission(repId, attributeId, Permissions.rmattr);

            mChained.DeleteAttribute(repId, attributeId);
        }

        public void RenameAttribute(
            RepId repId,
            long attributeId,
            string newName)
        {
            if (mChained == null) return;

            CheckPermission(repId, attributeId, Permissions.rename);

            mChained.RenameAttribute(repId, attributeId, newName);
        }

        public void AddAttributesToObjects(
            RepId repId,
            long attributeId,
            LongArray objectIds,
            string[] attributeValues)
        {
            if (mChained == null)
                return;

            // Every distinct owning object must grant applyattr. The first refusal throws before
            // any value is written, so the batch is applied in full or not at all as far as this
            // check goes.
            List<long> ChecksourceObjIds = GetObjectToCheckAttibuteSecurity(repId, objectIds.Data);
            foreach (long sourceObjId in ChecksourceObjIds)
            {
                CheckPermission(repId, sourceObjId, Permissions.applyattr);
            }
            mChained.AddAttributesToObjects(repId, attributeId, objectIds, attributeValues);
        }

        public void DeleteAttributeFromObject(
            RepId repId,
            long objectId,
            long attributeId)
        {
            if (mChained == null) return;
            // A single id yields exactly one owning object, so element 0 is always present.
            long sourceObjId = GetObjectToCheckAttibuteSecurity(repId, new long[] {objectId})[0];
            CheckPermission(repId, sourceObjId, Permissions.rmattr);

            mChained.DeleteAttributeFromObject(repId, objectId, attributeId);
        }

        /// <summary>
        /// Maps each object to the object whose permissions govern its attributes. A revision maps
        /// to its branch, a changeset to its branch, and any other id maps to itself. For example,
        /// revision 10 on branch 3, changeset 20 on branch 3 and id 30 give {3, 30}. Entry i of the
        /// revision list is read as the revision for objectIds[i], or null when there is none.
        /// </summary>
        private List<long> GetObjectToCheckAttibuteSecurity(RepId repId, long[] objectIds)
        {
            List<long> objIds = new List<long>(objectIds);
            List<RevisionInfo> revisions = DataQueryFactory.Get().GetRevisionInfos(repId, objIds);
            List<ChangesetInfo> changesets = DataQueryFactory.Get().GetChangesets(repId, objIds);
            HashSet<long> checkSourceObjectsId = new HashSet<long>();
            for (int i = 0 ; i < objectIds.Length ; i++)
            {
                // The revision is tried first, so an id found as a revision is never looked up as
                // a changeset.
                if (revisions[i] != null)
                {
                    checkSourceObjectsId.Add(revisions[i].BranchId);
                    continue;
                }

                ChangesetInfo cs = changesets.FirstOrDefault(c => c.Id == objectIds[i]);
                // When no changeset matches either, the id itself is checked, for example an id
                // that already names a branch.
                checkSourceObjectsId.Add(cs?.BranchId ?? objectIds[i]);
            }
            return checkSourceObjectsId.ToList();
        }

        public System.Collections.IList GetAttributeRealizationForObjects(
                RepId repId, System.Collections.IList objIds)
        {
            if (mChained == null) return null;

            return mChained.GetAttributeRealizationForObjects(repId,objIds);
        }

        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            RepId repId,
            string attribute, 
            IList<long> objIds)
        {
            if (mChained == null) return null;

            return mChained.GetAttributeRealizationForObjects(repId, attribute, objIds);
        }

        public IList<AttributeRealizationInfo> GetAttributeRealizationForValues(
            RepId repId,
            string attribute,
            IList<string> values)
        {
            if (mChained == null) return null;

            return mChained.GetAttributeRealizationForValues(repId, attribute, values);
        }

        public AttributeInfo GetAttributeInfo(RepId repId, long attributeId)
        {
            if (mChained == null) return null;

            CheckPermission(repId, attributeId, Permissions.read);

            return mChained.GetAttributeInfo(repId, attributeId);
        }

        public AttributeInfo GetAttributeInfoByName(RepId repId, string attributeName)
        {
            if (mChained == null) return null;

            // The lookup runs before the check because the id is known only after the name is
            // resolved. A missing name returns null without any permission check.
            AttributeInfo info = mChained.GetAttributeInfoByName(repId, attributeName);

            if (info == null)
                return info;

            CheckPermission(repId, info.Id, Permissions.read);

            return info;
        }

        public IList GetValuesForAttribute(RepId repId, string attributeName)
        {
            if (mChained == null) return null;
            return mChained.GetValuesForAttribute(repId, attributeName);
        }
        #endregion
    }
}
