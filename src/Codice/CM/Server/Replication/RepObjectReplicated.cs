/*
 * Fills destination repository object records from replicated source data, translating the object
 * id, ACL and owner through translators shared by the caller. Ordinary objects and revisions
 * differ only in the ACL flag and in how a missing owner is replaced. Objects fall back to the
 * first known SEID, and revisions fall back to their changeset's owner.
 */
using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal class RepObjectReplicated
    {
        internal long ReplicationLogId { get { return mReplicationLogEntryId; } }

        internal RepObjectReplicated(
            long replicationLogEntryId,
            SeidTranslator seidTranslator,
            ObjectTranslator objTranslator,
            AclTranslator aclTranslator)
        {
            mReplicationLogEntryId = replicationLogEntryId;
            mSeidTranslator = seidTranslator;
            mObjTranslator = objTranslator;
            mAclTranslator = aclTranslator;
        }

        internal void FillRepObject(
            RepObjectInfo repObj,
            ReplicatedObjectInfoPusher replObj,
            long srcObjId,
            string name,
            string comment,
            System.DateTime timestamp)
        {
            // The object translator derives the destination id from both the source id and the
            // pusher record.
            repObj.Id = mObjTranslator.GetDstObjectId(srcObjId, replObj);
            repObj.Comment = comment;
            repObj.UtcTimeStamp = timestamp;
            repObj.GUID = replObj.GUID;
            repObj.FIdAcl = mAclTranslator.GetAclId(replObj, false);
            repObj.Owner = mSeidTranslator.GetDstProtectedRepObjOwner(replObj.seidId);
        }

        internal void FillRevisionRepObject(
            RepObjectInfo repObj,
            ReplicatedObjectInfoPusher replObj,
            long srcObjId,
            string comment,
            System.DateTime timestamp,
            long revSrcCsetId)
        {
            repObj.Id = mObjTranslator.GetDstObjectId(srcObjId, replObj);
            repObj.Comment = comment;
            repObj.UtcTimeStamp = timestamp;
            repObj.GUID = replObj.GUID;
            // Passing true selects the revision variant of the ACL lookup, where FillRepObject
            // passes false.
            repObj.FIdAcl = mAclTranslator.GetAclId(replObj, true);
            // The source changeset id lets the owner fall back to the changeset's owner when the
            // revision's own SEID was not translated.
            repObj.Owner = mSeidTranslator.GetDstProtectedRevisionOwner(
                replObj.seidId, revSrcCsetId);
        }

        long mReplicationLogEntryId;

        SeidTranslator mSeidTranslator;
        ObjectTranslator mObjTranslator;
        AclTranslator mAclTranslator;
    }
}
