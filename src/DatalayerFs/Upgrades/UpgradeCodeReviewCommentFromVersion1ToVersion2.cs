/*
 * Converts a repository's review comments file from format version 1 to 2, widening each 52-byte
 * row into a 61-byte row. Converted rows go into a side file with the .upgrade extension. The
 * source is then committed for replacement with that side file, passing the .v1 extension. Any
 * failure rolls the source back, deletes the side file and rethrows. Files at any version other
 * than 1 are left untouched.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeCodeReviewCommentFromVersion1ToVersion2
    {
        public static void Upgrade(
            uint orgId,
            RepId repId,
            bool bIsMultiInstance,
            StorageFilePaths storageFilePaths,
            ShareFolder shareFolder)
        {
            string reviewCommentsFilePath = storageFilePaths.GetRepositoryReviewCommentsFile(orgId, repId);
            short currentCommentsFileVersion = MemoryMappedStorageFile.GetFileVersion(
                reviewCommentsFilePath);
            if (currentCommentsFileVersion != BASE_FILE_VERSION)
            {
                return;
            }

            string reviewCommentsFileUpgradePath = reviewCommentsFilePath + UPGRADE_FILE_EXTENSION;

            // A side file left by an earlier failed run is removed first, so the conversion starts
            // from a freshly created file.
            RemoveUpgradeFileIfExists(reviewCommentsFileUpgradePath);

            // Created before the try, so an exception from Create propagates without the log entry
            // or side-file removal below.
            MemoryMappedStorageFile.Create(
                reviewCommentsFileUpgradePath, TARGET_FILE_VERSION);

            try
            {
                StandardPerfMemoryMappedFile currentReviewCommentsMemMapFile =
                    MemoryMappedStorageFile.BuildStandard(
                        reviewCommentsFilePath,
                        BASE_FILE_VERSION,
                        ReviewCommentRow_Version1.StructSize,
                        bIsMultiInstance,
                        shareFolder);

                // The side file is opened with the version 2 row size and with multi-instance
                // false, whatever mode the source uses.
                StandardPerfMemoryMappedFile targetReviewCommentsMemMapFile =
                    MemoryMappedStorageFile.BuildStandard(
                        reviewCommentsFileUpgradePath, TARGET_FILE_VERSION,
                        ReviewCommentRow_Version2.StructSize,
                        false,
                        shareFolder);

                UpgradeCommentFile(currentReviewCommentsMemMapFile, targetReviewCommentsMemMapFile);

            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Review comments upgrade for rep {0} failed. Error:{1}{2}{3}",
                    repId, ex.Message, Environment.NewLine, ex.StackTrace);

                // The side file is deleted before rethrowing, so a half-written conversion is not
                // left beside the source.
                RemoveUpgradeFileIfExists(reviewCommentsFileUpgradePath);

                throw;
            }
        }

        static void RemoveUpgradeFileIfExists(string upgradeFilePath)
        {
            if (File.Exists(upgradeFilePath))
                File.Delete(upgradeFilePath);
        }

        /// <summary>
        /// Converts every row of srcFile into space appended to dstFile. Example: a 166-byte source
        /// holds (166 - 10) / 52 = 3 rows, so 3 * 61 = 183 bytes are reserved in the target.
        /// </summary>
        static unsafe void UpgradeCommentFile(
            StandardPerfMemoryMappedFile srcFile,
            IMemoryMappedStorageFile dstFile)
        {
            byte* srcData = srcFile.AcquireForReplace(out long srcLength);

            try
            {
                long commentsCount = (srcLength - FILE_HEADER_SIZE) /
                    ReviewCommentRow_Version1.StructSize;
                long targetDataLength = ReviewCommentRow_Version2.StructSize * commentsCount;
                // The whole target length is reserved in one call. targetOffset is where the rows
                // start, and UpgradeComments takes it as its starting write offset.
                byte* targetData = dstFile.AcquireAppendPointer(
                    targetDataLength, out long targetOffset);
                try
                {
                    UpgradeComments(
                        srcData, srcLength,
                        targetData, targetOffset);
                }
                finally
                {
                    // The append pointer is released with the reserved length even when conversion
                    // throws, before the outer catch rolls the source back.
                    dstFile.ReleaseAppendPointer(targetDataLength);
                }

                // The replace is committed only after every row was written. Any exception instead
                // rolls the source back, and it is then rethrown.
                srcFile.CommitForReplace(dstFile.FilePath, COMMENTS_OBSOLETE_EXTENSION);
            } catch
            {
                srcFile.RollbackForReplace();
                throw;
            }
        }

        /// <summary>
        /// Reads the source from just past the 10-byte header in 52-byte steps, while the write
        /// position advances 61 bytes per row from dstOffset. Example: source offsets 10, 62 and
        /// 114 map to dstOffset, dstOffset + 61 and dstOffset + 122.
        /// </summary>
        static unsafe void UpgradeComments(
            byte* srcData, long srcLength,
            byte* dstData, long dstOffset)
        {
            long dstOffsetShifted = dstOffset;
            for (long offset = FILE_HEADER_SIZE;
                offset < srcLength;
                offset += ReviewCommentRow_Version1.StructSize)
            {
                // PtrToStructure copies the row into a managed struct, so the mapped source bytes
                // are only read.
                ReviewCommentRow_Version1 commentV0 = (ReviewCommentRow_Version1)
                    Marshal.PtrToStructure(
                        (IntPtr)(srcData + offset),
                        typeof(ReviewCommentRow_Version1));

                ReviewCommentRow_Version2* commentV2Ptr = (ReviewCommentRow_Version2*)
                    (dstData + dstOffsetShifted);
                *commentV2Ptr = ConvertVersion0ToVersion1(ref commentV0);
                dstOffsetShifted += ReviewCommentRow_Version2.StructSize;
            }
        }

        /// <summary>
        /// Builds the version 2 row from a version 1 row. The 16 GUID bytes are copied through an
        /// array, NotUseRemovedFieldAclId is dropped, and ChangesetId is also set to -1 through the
        /// same constant as AppliedInChangesetId.
        /// </summary>
        static ReviewCommentRow_Version2 ConvertVersion0ToVersion1(ref ReviewCommentRow_Version1 commentVersion0)
        {
            // All existing comments are replies to given review (comments within a file), thus
            // parentCommentId is -1 and appliedInChangesetId is -1.
            // All existing comments are comments so far. Thus, type is 0 for all of them.
            return new ReviewCommentRow_Version2(
                commentVersion0.Id,
                ReviewCommentRow_Version1.GetGuidArray(ref commentVersion0),
                commentVersion0.OwnerId,
                commentVersion0.Timestamp,
                commentVersion0.LocationSpecOffset,
                commentVersion0.ReviewId,
                commentVersion0.RevisionId,
                COMMENT_NOT_APPLIED_YET_IN_CHANGESET,
                NO_PARENT_THIS_IS_A_REVIEW_REPLY,
                (byte)ReviewCommentRow_Version2.CommentType.Comment,
                COMMENT_NOT_APPLIED_YET_IN_CHANGESET);
        }

        const int BASE_FILE_VERSION = 1;
        const int TARGET_FILE_VERSION = 2;

        /// <summary>
        /// Rows start right after this header in the version 1 file; both the row count and the
        /// loop skip it.
        /// </summary>
        const long FILE_HEADER_SIZE = 10;
        /// <summary>
        /// Appended to the comments file path to name the side file that receives the converted
        /// rows.
        /// </summary>
        const string UPGRADE_FILE_EXTENSION = ".upgrade";
        const string COMMENTS_OBSOLETE_EXTENSION = ".v1";
        const int COMMENT_NOT_APPLIED_YET_IN_CHANGESET = -1;
        const int NO_PARENT_THIS_IS_A_REVIEW_REPLY = -1;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// Pack = 1 removes padding, so the struct matches the file row: 4 + 16 + 4 + 4 + 8 + 8 + 4
        /// + 4 = 52 bytes, the StructSize used to step through the file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct ReviewCommentRow_Version1
        {
            public int Id;
            public fixed byte Guid[16];
            public int OwnerId;
            /// <summary>
            /// Takes 4 bytes of the version 1 row. The conversion does not copy it into version 2.
            /// </summary>
            public int NotUseRemovedFieldAclId;
            public long Timestamp;
            public long LocationSpecOffset;
            public int ReviewId;
            public int RevisionId;

            public const int StructSize = 52;

            public ReviewCommentRow_Version1(
                int id,
                byte[] guid,
                int ownerId,
                long timestamp,
                long locationSpecOffset,
                int reviewId,
                int revisionId)
            {
                Id = id;
                OwnerId = ownerId;
                NotUseRemovedFieldAclId = 0;
                Timestamp = timestamp;
                LocationSpecOffset = locationSpecOffset;
                ReviewId = reviewId;
                RevisionId = revisionId;

                // Copies guid.Length bytes through a raw pointer into the 16-byte buffer, so guid
                // must hold at most 16 bytes.
                fixed (byte* guidPtr = Guid)
                {
                    for (int i = 0; i < guid.Length; i++)
                        guidPtr[i] = guid[i];
                }
            }

            public static System.Guid GetGuid(ref ReviewCommentRow_Version1 comment)
            {
                fixed (byte* guidPtr = comment.Guid)
                {
                    return GuidBuilder.Build(guidPtr);
                }
            }

            /// <summary>
            /// Copies the fixed 16-byte buffer into a new managed array, since the version 2
            /// constructor takes a byte array.
            /// </summary>
            internal static byte[] GetGuidArray(ref ReviewCommentRow_Version1 comment)
            {
                byte[] result = new byte[16];
                fixed (byte* guidPtr = comment.Guid)
                {
                    for (int i = 0; i < result.Length; i++)
                        result[i] = guidPtr[i];
                }
                return result;
            }
        }

        /// <summary>
        /// Same packing rule: 4 + 16 + 4 + 8 + 8 + 4 + 4 + 4 + 4 + 1 + 4 = 61 bytes, with the
        /// one-byte Type between ParentCommentId and AppliedInChangesetId.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct ReviewCommentRow_Version2
        {
            public int Id;
            public fixed byte Guid[16];
            public int OwnerId;
            public long Timestamp;
            public long LocationSpecOffset;
            public int ReviewId;
            public int RevisionId;
            public int ChangesetId;
            public int ParentCommentId;
            /// <summary>
            /// Holds a CommentType value; the enum is byte-based so that it fits this single byte.
            /// </summary>
            public byte Type;
            public int AppliedInChangesetId;

            public const int StructSize = 61;

            public ReviewCommentRow_Version2(
                int id,
                byte[] guid,
                int ownerId,
                long timestamp,
                long locationSpecOffset,
                int reviewId,
                int revisionId,
                int changesetId,
                int parentCommentId,
                byte type,
                int appliedInChangesetId)
            {
                Id = id;
                OwnerId = ownerId;
                Timestamp = timestamp;
                LocationSpecOffset = locationSpecOffset;
                ReviewId = reviewId;
                RevisionId = revisionId;
                ChangesetId = changesetId;
                ParentCommentId = parentCommentId;
                Type = type;
                AppliedInChangesetId = appliedInChangesetId;

                fixed (byte* guidPtr = Guid)
                {
                    for (int i = 0; i < guid.Length; i++)
                        guidPtr[i] = guid[i];
                }
            }

            public static System.Guid GetGuid(ref ReviewCommentRow_Version2 comment)
            {
                fixed (byte* guidPtr = comment.Guid)
                {
                    return GuidBuilder.Build(guidPtr);
                }
            }

            public enum CommentType : byte
            {
                Comment = 0,
                Change = 1,
                Question = 2,
                Conversation = 3,
                Timeline = 4,
            }
        }
    }
}
