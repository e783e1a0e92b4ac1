/*
 * Builds two-way revision id maps between a local and a remote repository by joining local id→GUID
 * with remote GUID→id. Local revisions whose GUID is missing on the remote are left out of both
 * directions. For example, local 10→G and remote G→500 give 10→500 and 500→10. Lookups of unknown
 * ids return -1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Data;

namespace Codice.CM.Server.Replication.Hydrate
{
    internal class HydrateObjectIdTranslator
    {
        HydrateObjectIdTranslator()
        {
        }

        internal static HydrateObjectIdTranslator Build(
            Dictionary<long, Guid> localRevIdGuidMapping,
            Dictionary<Guid, long> remoteGuidRevIdMapping)
        {
            // Capacity is sized from the remote map, which bounds how many pairs can match.
            Dictionary<long, long> localToRemote = new Dictionary<long, long>(remoteGuidRevIdMapping.Count);
            Dictionary<long, long> remoteToLocal = new Dictionary<long, long>(remoteGuidRevIdMapping.Count);

            foreach (KeyValuePair<long, Guid> revGuidPair in localRevIdGuidMapping)
            {
                long remoteRevId;
                if (!remoteGuidRevIdMapping.TryGetValue(
                    revGuidPair.Value, out remoteRevId))
                    continue;

                localToRemote[revGuidPair.Key] = remoteRevId;
                // If two local ids share a GUID, the local-to-remote map keeps both, while the
                // reverse map keeps the one enumerated last.
                remoteToLocal[remoteRevId] = revGuidPair.Key;
            }

            HydrateObjectIdTranslator result = new HydrateObjectIdTranslator();
            result.mLocalToRemoteTranslator = new Translator(localToRemote);
            result.mRemoteToLocalTranslator = new Translator(remoteToLocal);
            return result;
        }

        internal IObjectTranslator LocalToRemoteIdTranslator
        {
            get { return mLocalToRemoteTranslator; }
        }

        internal IObjectTranslator RemoteToLocalIdTranslator
        {
            get { return mRemoteToLocalTranslator; }
        }

        /// <summary>
        /// True only for local ids whose GUID was found in the remote mapping.
        /// </summary>
        internal bool IsRevisionOnRemote(long localId)
        {
            return mLocalToRemoteTranslator.ContainsId(localId);
        }

        class Translator : IObjectTranslator
        {
            internal Translator(Dictionary<long, long> mapping)
            {
                mMapping = mapping;
            }

            internal bool ContainsId(long objId)
            {
                return mMapping.ContainsKey(objId);
            }

            long IObjectTranslator.Translate(long objId)
            {
                long result;
                if (mMapping.TryGetValue(objId, out result))
                    return result;

                // -1 is what callers receive for an id with no counterpart, since Translate never
                // throws for missing ids.
                return -1;
            }

            Dictionary<long, long> mMapping;
        }

        Translator mRemoteToLocalTranslator;
        Translator mLocalToRemoteTranslator;
    }
}
