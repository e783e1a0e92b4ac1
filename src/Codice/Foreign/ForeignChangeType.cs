namespace Codice.Foreign
{
    /// <summary>
    /// This enum represents all des different operations that can be made
    /// on a file. Not all of them are supported by all foreign systems, so a transformation
    /// to a supported one should be made.
    /// This is the counterpart of the EnumChangeStatus.
    /// </summary>
    public enum ForeignChangeType
    {
        /// <summary>
        /// Members have no explicit values, so inserting one shifts every later number; append new
        /// members before Unknown instead.
        /// </summary>
        DeleteFile,
        DeleteDirectory,
        AddDirectory,
        AddFile,
        AddUnknown,
        Change,
        PropertyChange,
        FsProtectionChange,
        CopyDirectory,
        CopyFile,
        CopyUnknown,
        MoveFile,
        MoveDirectory,
        BranchDirectory,
        BranchFile,
        MergeDirectory,
        MergeFile,
        UndeleteDirectory,
        UndeleteFile,
        Unknown
    }

    /// <summary>
    /// The type a revision id has on a foreign system.
    /// Integer ids represent a commit set/global version number
    /// Hash ids represent a commit hash that identifies a changeset
    /// </summary>
    enum ForeignRevisionType
    {
        /// <summary>
        /// Declared without an access modifier, so it is internal to the assembly.
        /// </summary>
        Integer,
        Hash
    }
}
