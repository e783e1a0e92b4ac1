/*
 * Maps source file revision ids to destination revision ids for pushed files, and returns -1 for
 * any id without a recorded mapping.
 */
using System.Collections.Generic;

using Codice.CM.Common.Replication;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication.Data
{
    internal class PushedFileObjectTranslator : IObjectTranslator
    {
        public long Translate(long srcFileRevId)
        {
            long dstFileRevId;
            if (mDstIdBySrcId.TryGetValue(srcFileRevId, out dstFileRevId))
                return dstFileRevId;

            return -1;
        }

        internal void AddTranslation(PushedFile pushedRev)
        {
            // Dictionary.Add throws if the same source revision id is added twice.
            mDstIdBySrcId.Add(pushedRev.SrcRevInfo.Id, pushedRev.DstRevId);
        }

        Dictionary<long, long> mDstIdBySrcId = new Dictionary<long, long>();
    }
}
