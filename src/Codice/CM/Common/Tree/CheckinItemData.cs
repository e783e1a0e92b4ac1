/*
 * Serializable per-item check-in data; NewId and ItemFSProtection default to -1 and Hash to empty.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class CheckinItemData
    {
        public long NewId = -1;
        public long Size;
        public string Hash = string.Empty;
        public EnumRevisionType Type;
        public int ItemFSProtection = -1;
    }
}
