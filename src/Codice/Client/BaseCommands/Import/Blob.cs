using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Import
{
    internal class Blob
    {
        internal long Mark = 0;
        internal long Size = 0;
        internal long Position = 0;
        internal string TmpFile;
        internal string Hash = null;

        //IMPORTANT: is storing the changeset numbers enough?
        //maybe we have a problem in cases like init,branch,commit (we'd store the changeset num)
        //versus init,block,branch,commit which might generate a new changeset
        internal void AddRevInfo(RevisionInfo revInfo)
        {
            foreach(long revId in mRevIds)
            {
                if (revId == revInfo.Id)
                    return;
            }
            mRevIds.Add(revInfo.Id);
        }

        /// <summary>
        /// Linear scan, so the cost grows with the number of revisions recorded for this blob.
        /// </summary>
        internal bool HasRevInfo(RevisionInfo revInfo)
        {
            foreach (long revId in mRevIds)
            {
                if (revId == revInfo.Id)
                    return true;
            }
            return false;
        }

        List<long> mRevIds = new List<long>();
    }
}
