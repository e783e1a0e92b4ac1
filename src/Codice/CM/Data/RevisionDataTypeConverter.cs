/*
 * Maps between storage-level RevisionDataType and EnumDataType. The mapping is not a round trip:
 * DataInDB and DataInExternalStorage both map to enData, while enData maps back only to DataInDB.
 * enExternal and ArchivedData pair in both directions.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public static class RevisionDataTypeConverter
    {
        public static RevisionDataType GetDefaultRevisionDataType(EnumDataType type)
        {
            switch (type)
            {
                case EnumDataType.enData:
                    return RevisionDataType.DataInDB;

                case EnumDataType.enExternal:
                    return RevisionDataType.ArchivedData;

                default:
                    // Any other value throws NotSupportedException that names the value.
                    throw new NotSupportedException("Not supported data type " +
                        type.ToString());
            }
        }

        public static EnumDataType GetEnumDataType(RevisionDataType dataType)
        {
            switch (dataType)
            {
                case RevisionDataType.DataInDB:
                // Data in external storage is still reported as enData, the same as data held in
                // the database.
                case RevisionDataType.DataInExternalStorage:
                    return EnumDataType.enData;

                case RevisionDataType.ArchivedData:
                    return EnumDataType.enExternal;

                default:
                    throw new NotSupportedException("Not supported data type " +
                        dataType.ToString());
            }
        }
    }
}
