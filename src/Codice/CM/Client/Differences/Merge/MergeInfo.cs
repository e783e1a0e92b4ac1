namespace Codice.CM.Client.Differences.Merge
{
    using System.Collections;

    /// <summary>
    /// Process a merge after the files has been obtained and all the data is available.
    /// </summary>
    public class MergeInfo
    {
        /// <summary>
        /// Te file in the source that is to be compared between two differents versions.
        /// </summary>
        public TextFile SrcFile
        {
            // This is built in the constructor from the Left file.
            get { return mSrcFile; }
        }

        /// <summary>
        /// Te file in the origin that is to be compared between two differents versions.
        /// </summary>
        public TextFile BaseFile
        {
            // This is built in the constructor.
            get { return mBaseFile; }
        }

        /// <summary>
        /// Te file in the destination that is to be compared between two differents versions.
        /// </summary>
        public TextFile DstFile
        {
            // This is built in the constructor from the Right file.
            get { return mDstFile; }
        }

        /// <summary>
        /// The collection of conflicts to be solved from the changes.
        /// </summary>
        public ConflictCollection Conflicts
        {
            // This is filled in the constructor and stays the same afterwards.
            get { return mConflicts; }
        }

        /// <summary>
        /// Creates a mergeinfo instance filling up all its textfile content.
        /// </summary>
        /// <param name="info">The merge request information.</param>
        public MergeInfo(MergeToolInfo info)
        {
            // Left is the source and Right is the destination. Swapping them would swap the sides
            // of every conflict.
            mSrcFile = CreateFile(info.Left, info.ComparisonMethod);
            // The base is the file both sides are compared against.
            mBaseFile = CreateFile(info.Base, info.ComparisonMethod);
            // Right is the destination.
            mDstFile = CreateFile(info.Right, info.ComparisonMethod);

            // Both diffs start from the base, so their base positions can be compared with each
            // other.
            DiffCollection srcDifferences = FileDiff.CalculateTextDifferences(mBaseFile, mSrcFile);
            // This is the destination's diff against the same base.
            DiffCollection dstDifferences = FileDiff.CalculateTextDifferences(mBaseFile, mDstFile);

            // The blocks are made here, so the block overload of GenerateFileMerge is used.
            ArrayList srcDifferencesBlock = FileDiff.GenerateDifferencesBlock(srcDifferences);
            // The destination blocks are made the same way.
            ArrayList dstDifferencesBlock = FileDiff.GenerateDifferencesBlock(dstDifferences);

            // The resolution type and split flag come from the request, and all the work happens
            // in the constructor.
            mConflicts = FileMerge.GenerateFileMerge(srcDifferencesBlock,
                dstDifferencesBlock,
                info.MergeResolutionType, info.bSplitConflictBlock);
        }

        /// <summary>
        /// The file is built from the hash when one is set; otherwise only the name is used.
        /// </summary>
        private TextFile CreateFile(
            MergeFileInfo info,
            ComparisonMethodTypes method
            )
        {
            // Without a hash, only the name is used.
            if (info.Hash == null)    
                return new TextFile(info.FileName, method, info.Encoding);

            // With a hash, the hash is passed in as well.
            return new TextFile(info.FileName, info.Hash, method, info.Encoding);
        }

        /// <summary>
        /// These fields are set only in the constructor.
        /// </summary>
        TextFile mSrcFile;
        TextFile mBaseFile;
        TextFile mDstFile;
        ConflictCollection mConflicts;
    }
}
