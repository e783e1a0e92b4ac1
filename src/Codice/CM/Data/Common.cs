/*
 * Enumerations shared by the data layer: the supported database providers, the kinds of stored
 * revision data that the blob storage interfaces take, and the roles of review users.
 */
using System.Reflection;

namespace Codice.CM.Data
{
    [ObfuscationAttribute(Exclude = true)]
    public enum ProviderName
    {
        firebird = 0, // Needs to be the lowest one.
        sqlite = 1,
        sqlserverce = 2,
        mysql = 3,
        postgresql = 4,
        sqlserver = 5,
        oracle = 6,
        sqlserverazure = 7, // needs to be the highest one
    }

    public enum RevisionDataType : short
    {
        DataInDB = 0,
        ArchivedData = 1,
        DataInExternalStorage = 2,
        Linked = 3,
        DirectoryChildren = 5,
        /// <summary>
        /// Aliases share values: Source is 0 like DataInDB, and ChildInfo and DATA_TYPE_DIR_ENTRY
        /// are both 5. No member has the value 4.
        /// </summary>
        Source = DataInDB,
        ChildInfo = DirectoryChildren,
        DATA_TYPE_DIR_ENTRY = DirectoryChildren
    }

    public enum ReviewUserType : byte
    {
        Reviewer = 0,
        Developer = 1,
        Guest = 2
    }
}
