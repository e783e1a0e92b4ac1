/*
 * Skips over one serialized child entry of a directory revision. A status byte of flags decides
 * which fields follow, and ReadChild consumes them without keeping any value. BasePackageReader
 * calls it once per child through its ReadChildItem.
 */
using System;

namespace Codice.CM.Common.Serialization.Replication
{
    public class BaseChildItemSerializer
    {
        public class ChildNameRevId
        {
            public string Name;
            public long RevId = -1;
        }

        [FlagsAttribute]
        protected enum ChidrenSerializeStatus : byte
        {
            None = 0,
            NoFsProtection = 1,
            IsDirectory = 2,
            Xlinked = 4
        }

        public void ReadChild(PlasticBinaryReader reader)
        {
            // Status 0 means protection, rev id and name all follow. Status 3 (NoFsProtection plus
            // IsDirectory) skips the Int32 protection and reads only the rev id and the name.
            ChidrenSerializeStatus childStatus = (ChidrenSerializeStatus)reader.ReadByte();

            if (HasFSProtection(childStatus))
                reader.ReadInt32();

            // An xlinked child is read by the xlink deserializer, and no rev id or name is read
            // after it.
            if (IsXlinked(childStatus))
            {
                ChildItemXlinkSerializer.DeserializeXlink(reader);
                return;
            }

            reader.ReadInt64(); //RevId
            reader.ReadString();//Name
        }

        protected bool IsDirectory(ChidrenSerializeStatus serStatus)
        {
            return DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.IsDirectory);
        }

        protected bool HasFSProtection(ChidrenSerializeStatus serStatus)
        {
            return !DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.NoFsProtection);
        }

        protected bool IsXlinked(ChidrenSerializeStatus serStatus)
        {
            return DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.Xlinked);
        }

        protected bool DoCheckEnabledFlag(ChidrenSerializeStatus serStatus,
                                                ChidrenSerializeStatus flag)
        {
            return (serStatus & flag) == flag;
        }
    }
}
