using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One user or group of a seids file (a LockedStorageFile): the id the rows of the
    /// repository use for it, its SEID data and whether it is active.
    /// </summary>
    public struct SeidRow
    {
        internal const short VERSION = 1;

        public int Id;
        public string Data;
        public bool IsGroup;
        public bool IsActive;

        internal static readonly SeidRow Empty = new SeidRow(-1, string.Empty, false, false);

        public SeidRow(int id, string data, bool isGroup, bool isActive)
        {
            Id = id;
            Data = data;
            IsGroup = isGroup;
            IsActive = isActive;
        }

        public static bool IsEmpty(ref SeidRow seid)
        {
            return seid.Id == Empty.Id;
        }

        public static SEID BuildSeid(SeidRow row)
        {
            return new SEID(row.Data, row.IsGroup);
        }
    }
}
