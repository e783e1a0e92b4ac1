/*
 * Extends the shared checkin item data with client-side flags for file or link kind and the local
 * file time.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.CheckIn
{
    public class ClientCheckinItemData : CheckinItemData
    {
        public bool bFile;
        public bool bLink;
        public ulong UtcLocalFileTimeTicks;
        public bool bIsTrasnsformedMissingParent;
    }
}
