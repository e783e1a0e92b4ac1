/*
 * Translates SEIDs from the replication source into destination SEIDs and remembers them by source
 * id, so that replicated objects can be given destination owners. The mode chosen at construction
 * selects copying, resolving by name or mapping through a table, and each of these falls back to
 * weaker options. When a source id has no translation, owner lookups use a fallback: objects get a
 * cached first SEID, and revisions get their changeset's owner, which requires
 * SetTranslatorForNullOwnerProtection to be called first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Replication;
using Codice.CM.Server.Serialization.Replication;
using SecurityManager;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class SeidTranslator
    {
        internal SeidTranslator(EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            mTranslationMode = translationMode;
            mTranslationTable = translationTable;
        }

        internal void AddSeid(ReplicatedSEID repSeid)
        {
            SEID translatedSeid = GetTranslatedSEID(repSeid);
            // Adding the same source id again replaces the earlier translation.
            mSrcSEIDs[repSeid.Id] = translatedSeid;
        }

        internal ICollection<SEID> GetDstSeids()
        {
            // Returns the dictionary's live value collection, so it reflects later AddSeid calls.
            return mSrcSEIDs.Values;
        }

        internal SEID GetDstSeid(long srcSeidId)
        {
            SEID seid = null;

            // A source id that was never added yields null, which the protected owner lookups
            // replace with a fallback.
            if (mSrcSEIDs.TryGetValue(srcSeidId, out seid))
            {
                return seid;
            }

            return null;
        }

        internal void SetTranslatorForNullOwnerProtection(
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator)
        {
            mObjTranslator = objTranslator;
            mCsetTranslator = csetTranslator;
        }

        // Get a valid seid for objects owner
        internal SEID GetDstProtectedRepObjOwner(long srcSeidId)
        {
            SEID seidOwner = GetDstSeid(srcSeidId);
            if (seidOwner != null)
            {
                return seidOwner;
            }

            // Every object without a translated owner gets the same cached first SEID, or null
            // when no SEIDs were added.
            return GetFirstSEID();
        }

        // Get a valid seid for revision owner
        internal SEID GetDstProtectedRevisionOwner(long srcSeidId, long revSrcCsetId)
        {
            SEID seidOwner = GetDstSeid(srcSeidId);
            if (seidOwner != null)
            {
                return seidOwner;
            }

            return GetRevisionChangesetOwner(revSrcCsetId);
        }

        SEID GetTranslatedSEID(ReplicatedSEID repSeid)
        {
            return GetTranslatedSEID(repSeid, mTranslationMode, mTranslationTable);
        }

        static SEID GetTranslatedSEID(
            ReplicatedSEID repseid,
            EnumReplicationSEIDTranslationMode mode,
            SEIDTranslationTable translationTable)
        {
            if (mode == EnumReplicationSEIDTranslationMode.estmCopy)
            {
                return TranslateCopy(repseid);
            }

            if (mode == EnumReplicationSEIDTranslationMode.estmTranslateByName)
            {
                return TranslateByName(repseid);
            }

            if (mode == EnumReplicationSEIDTranslationMode.estmUseTranslationTable)
            {
                return TranslateByTable(repseid, translationTable);
            }

            // A mode other than the three handled yields null, and AddSeid stores that null as the
            // translation.
            return null;
        }

        /// <summary>
        /// Prefers a destination SEID resolved from the source name, else copies the source SEID as
        /// is.
        /// </summary>
        static SEID TranslateCopy(ReplicatedSEID repseid)
        {
            // A resolution error is not caught here, so it propagates from GetSeidFromName instead
            // of falling back to the copied SEID.
            SEID seid = new SEID(repseid.data, repseid.bIsGroup);
            SEID translatedSeid = GetSeidFromName(repseid.name, repseid.bIsGroup);

            if (translatedSeid != null)
            {
                return translatedSeid;
            }

            return seid;
        }

        static SEID TranslateByName(ReplicatedSEID repseid)
        {
            SEID translatedSeid = GetSeidFromName(repseid.name, repseid.bIsGroup);
            if (translatedSeid != null)
            {
                return translatedSeid;
            }

            mLog.InfoFormat(
                "Can't find an equivalent SEID by name for {0}. " +
                "Returning an 'informative' SEID with the name as SEID data",
                repseid.name);

            // When the name cannot be resolved, the name itself becomes the SEID data instead of
            // the source data.
            return new SEID(repseid.name, repseid.bIsGroup);
        }

        static SEID TranslateByTable(
            ReplicatedSEID repseid,
            SEIDTranslationTable translationTable)
        {
            SEID seid = new SEID(repseid.data, repseid.bIsGroup);
            // Without a table the source data is copied unchanged, and unlike TranslateCopy no
            // name lookup is attempted.
            if (translationTable == null)
            {
                mLog.Info(
                    "Trying to translate a SEID by table but table hasn't been specified. " +
                    "Returning 'copied' SEID");
                return seid;
            }

            // Only the first entry whose old name matches is used. If its new name does not
            // resolve, the loop stops instead of trying later entries.
            foreach (SEIDTranslationEntry entry in translationTable.Entries)
            {
                if (entry.OldName != repseid.name)
                {
                    continue;
                }

                SEID translatedSeid = GetSeidFromName(
                    entry.NewName, repseid.bIsGroup);

                if (translatedSeid != null)
                {
                    return translatedSeid;
                }

                mLog.InfoFormat(
                    "The translation for {0} is {1} but can't be resolved on destination",
                    repseid.name, entry.NewName);
                break;
            }

            mLog.InfoFormat(
                "Couldn't find a translation for {0}. Trying to translate by name SEID",
                repseid.name);
            // This is reached both when no entry matches and when a matched entry fails to
            // resolve. For example, an entry from x to y where y is unknown ends with x being
            // resolved by name.
            return TranslateByName(repseid);
        }

        static SEID GetSeidFromName(string name, bool bIsGroup)
        {
            SEID translatedSeid;

            try
            {
                // Callers treat a null result as unresolved. An exception is logged, then rethrown
                // wrapped in a new exception whose message names the user or group.
                translatedSeid = SecurityManager.SecurityFactory.GetSeidFromName(name, bIsGroup);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The {0} '{1}' cannot be translated. Error: {2}",
                    bIsGroup ? "group" : "user", name, ex.Message);
                mLog.DebugFormat("The seid '{0}' cannot be translated because the " +
                    "security provider cannot resolve it. Error: {1}{2}{3}", name,
                    ex.Message, Environment.NewLine, ex.StackTrace);

                string exceptionMessage = string.Format(
                    "The replication operation can't continue, the {0} '{1}' cannot be translated. " +
                    "Check the server log for more information. Error: '{2}'",
                    bIsGroup ? "group" : "user", name, ex.Message);

                throw new Exception(exceptionMessage, ex);
            }

            return translatedSeid;
        }

        SEID GetRevisionChangesetOwner(long srcCseId)
        {
            mLog.ErrorFormat("It cannot resolve the revision owner. " +
                "It will use the changeset owner (srcCsetId:{0})", srcCseId);

            // Uses both translators set by SetTranslatorForNullOwnerProtection. The changeset's
            // source object id leads to its pusher record, and that record gives the owner's
            // source SEID id.
            long srcObjId = mCsetTranslator.GetSourceObjectIdChangesetId(srcCseId);
            ReplicatedObjectInfoPusher objSrcInfo = mObjTranslator.GetSrcObj(srcObjId);

            // A missing changeset record and an untranslated changeset owner both fall back to the
            // first SEID.
            if (PusherObjectOperator.IsNull(ref objSrcInfo))
            {
                return GetFirstSEID();
            }

            SEID seidOwner = GetDstSeid(objSrcInfo.seidId);

            if (seidOwner == null)
            {
                return GetFirstSEID();
            }

            return seidOwner;
        }

        SEID GetFirstSEID()
        {
            // The first SEID found is cached, so later calls return it even after more SEIDs are
            // added.
            if (mProtectionSEID != null)
            {
                return mProtectionSEID;
            }

            if (mSrcSEIDs == null || mSrcSEIDs.Count == 0)
            {
                return null;
            }

            // Takes the first value in dictionary enumeration order, which is not guaranteed to be
            // insertion order.
            ArrayList list = new ArrayList(mSrcSEIDs.Values);
            mProtectionSEID = list[0] as SEID;
            return mProtectionSEID;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");

        EnumReplicationSEIDTranslationMode mTranslationMode;
        SEIDTranslationTable mTranslationTable;

        SEID mProtectionSEID;

        Dictionary<long, SEID> mSrcSEIDs = new Dictionary<long, SEID>();
        ObjectTranslator mObjTranslator;
        ChangesetTranslator mCsetTranslator;
    }
}
