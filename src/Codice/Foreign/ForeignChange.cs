/*
 * Defines the records that describe how a path changed between revisions. ForeignChange holds the
 * path and a file-system protection value, which is -1 when none is given. Each subclass reports
 * one ForeignChangeType through Type, which is how consumers tell them apart. Branch, copy and
 * merge changes carry a source path and revision through ForeignChangeCopy; moves store the
 * destination as Path and keep the source separately through ForeignChangeMove. Some classes share
 * a Type value, such as ForeignChangeFileAdd and ForeignChangeFileAddData, which both report
 * AddFile. A consumer that needs the payload must therefore also check the concrete class.
 */
using System;
using System.IO;

namespace Codice.Foreign
{
    /// <summary>
    /// Base record; Path and FsProtection are set at construction and only read afterwards.
    /// </summary>
    public abstract class ForeignChange
    {
        private string mPath;
        /// <summary>
        /// -1 marks a change with no protection value. In this file only ForeignChangeFileAdd's
        /// two-argument constructor and ForeignChangeFsProtectionChange pass a real one.
        /// </summary>
        private int mFsProtection;

        public ForeignChange(string path, int fsProtection)
        {
            mPath = path;
            mFsProtection = fsProtection;
        }

        public string Path
        {
            get { return mPath; }
        }

        public int FsProtection
        {
            get { return mFsProtection; }
        }

        public abstract ForeignChangeType Type { get; }
    }

    /// <summary>
    /// Adds a directory; only the path is recorded, with no protection value.
    /// </summary>
    public class ForeignChangeDirectoryAdd:ForeignChange
    {
        public ForeignChangeDirectoryAdd(string path)
            :base(path, -1)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.AddDirectory; } 
        }
    }

    /// <summary>
    /// Branching, copying and merging a directory differ only in Type. All three keep the source
    /// path and revision through ForeignChangeCopy.
    /// </summary>
    public class ForeignChangeDirectoryBranch:ForeignChangeCopy
    {
        public ForeignChangeDirectoryBranch(
            string path, string branchfrom_path, int branchfrom_rev)
            :base(path, branchfrom_path, branchfrom_rev)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.BranchDirectory; } 
        }
    }

    public class ForeignChangeDirectoryCopy:ForeignChangeCopy
    {
        public ForeignChangeDirectoryCopy(
            string path, string copyfrom_path, int copyfrom_rev)
            :base(path, copyfrom_path, copyfrom_rev)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.CopyDirectory; } 
        }
    }

    public class ForeignChangeDirectoryMerge:ForeignChangeCopy
    {
        public ForeignChangeDirectoryMerge(
            string path, string mergefrom_path, int mergefrom_rev)
            :base(path, mergefrom_path, mergefrom_rev)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.MergeDirectory; } 
        }
    }

    /// <summary>
    /// The Path of a move is its destination; ForeignChangeMove exposes the source separately.
    /// </summary>
    public class ForeignChangeDirectoryMove:ForeignChangeMove
    {
        public ForeignChangeDirectoryMove(
            string srcPath, string dstPath)
            :base(srcPath, dstPath)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.MoveDirectory; } 
        }
    }

    /// <summary>
    /// Restores a deleted directory at Path; only the path is recorded.
    /// </summary>
    public class ForeignChangeDirectoryUndelete:ForeignChange
    {
        public ForeignChangeDirectoryUndelete(string path)
            :base(path, -1)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.UndeleteDirectory; } 
        }
    }

    /// <summary>
    /// The one-argument form leaves FsProtection at -1; the two-argument form records the mode of
    /// the added file.
    /// </summary>
    public class ForeignChangeFileAdd:ForeignChange
    {
        public ForeignChangeFileAdd(string path)
            : base(path, -1)
        {
        }

        public ForeignChangeFileAdd(string path, int fsProtection)
            : base(path, fsProtection)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.AddFile; } 
        }
    }

    /// <summary>
    /// Has the same Type as ForeignChangeFileAdd but also carries the file content, as a stream or
    /// a path, through ForeignChangeData.
    /// </summary>
    public class ForeignChangeFileAddData:ForeignChangeData
    {
        public ForeignChangeFileAddData(string path, Stream dataStream)
            :base(path, dataStream)
        {
        }

        public ForeignChangeFileAddData(string path, string dataPath)
            :base(path, dataPath)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.AddFile; } 
        }
    }

    public class ForeignChangeFileBranch:ForeignChangeCopy
    {
        public ForeignChangeFileBranch(
            string path, string branchfrom_path, int branchfrom_rev)
            :base(path, branchfrom_path, branchfrom_rev)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.BranchFile; } 
        }
    }

    public class ForeignChangeFileCopy:ForeignChangeCopy
    {
        public ForeignChangeFileCopy(
            string path, string copyfrom_path, int copyfrom_rev)
            :base(path, copyfrom_path, copyfrom_rev)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.CopyFile; } 
        }
    }

    public class ForeignChangeFileMerge:ForeignChangeCopy
    {
        public ForeignChangeFileMerge(
            string path, string mergefrom_path, int mergefrom_rev)
            :base(path, mergefrom_path, mergefrom_rev)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.MergeFile; } 
        }
    }

    /// <summary>
    /// File counterpart of ForeignChangeDirectoryMove, with the destination as Path.
    /// </summary>
    public class ForeignChangeFileMove:ForeignChangeMove
    {
        public ForeignChangeFileMove(
            string srcPath, string dstPath)
            :base(srcPath, dstPath)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.MoveFile; } 
        }
    }

    public class ForeignChangeFileUndelete:ForeignChange
    {
        public ForeignChangeFileUndelete(string path)
            :base(path, -1)
        {
        }

        public override ForeignChangeType Type 
        { 
            get { return ForeignChangeType.UndeleteFile; } 
        }
    }

    /// <summary>
    /// Records both the new protection, exposed as FsProtection, and the one it replaces.
    /// </summary>
    public class ForeignChangeFsProtectionChange:ForeignChange
    {
        public ForeignChangeFsProtectionChange(
            string path, int fsProtection, int previousFsProtection)
            :base(path, fsProtection)
        {
            mPreviousFsProtection = previousFsProtection;
        }

        public override ForeignChangeType Type 
        { 
            get 
            { 
                return ForeignChangeType.FsProtectionChange; 
            } 
        }

        public int PreviousFsProtection { get { return mPreviousFsProtection; } }

        /// <summary>
        /// The -1 initializer is always replaced, since the only constructor assigns this field.
        /// </summary>
        int mPreviousFsProtection = -1;
    }

    /// <summary>
    /// Passes dstPath to the base, so Path and DestinationPath return the same value.
    /// </summary>
    public abstract class ForeignChangeMove:ForeignChange
    {
        public ForeignChangeMove(
            string srcPath, string dstPath)
            :base(dstPath, -1)
        {
            mSourcePath = srcPath;
        }

        public string SourcePath { get { return mSourcePath; } }

        public string DestinationPath { get { return Path; } }

        /// <summary>
        /// Only the source can change after construction; the destination stays as built.
        /// </summary>
        public void SetSourcePath(string path)
        {
            mSourcePath = path;
        }

        string mSourcePath;
    }
}
