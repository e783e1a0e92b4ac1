/*
 * Upgrades a repository's review file from version 1 rows to version 2 rows, and moves each
 * review's single assignee into a separate review-users file. Upgrade checks the version, removes
 * leftover target files, creates and maps the three files, and then calls UpgradeReviewFile. That
 * method reserves space in both new files, lets UpgradeReviews copy the rows, and swaps the
 * converted file in through the source's replace protocol. If any step fails, both new files are
 * deleted and the exception is rethrown.
 */
using System.IO;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Upgrades;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeCodeReviewFromVersion1ToVersion2
    {
        public static void Upgrade(
            uint orgId,
            RepId repId,
            bool bIsMultiInstance,
            StorageFilePaths storageFilePaths,
            ShareFolder shareFolder)
        {
            string repoReviewFilePath = storageFilePaths.GetRepositoryReviewsFile(orgId, repId);
            // Any version other than 1, such as an already upgraded 2, leaves every file
            // untouched.
            int version = MemoryMappedStorageFile.GetFileVersion(repoReviewFilePath);
            if (version != REVIEW_BASE_FILE_VERSION)
                return;

            // Converted rows are written to a sibling file ending in ".upgrade". A copy left by an
            // earlier failed run is deleted so that Create starts from an empty file.
            string repoReviewUpgradeFilePath = repoReviewFilePath + ".upgrade";
            if(File.Exists(repoReviewUpgradeFilePath))
                File.Delete(repoReviewUpgradeFilePath);

            // The review-users file is rebuilt completely from the version 1 assignee fields, so
            // any existing copy is discarded.
            string repoReviewUsersFilePath = storageFilePaths.GetRepositoryReviewUsersFile(orgId, repId);
            if(File.Exists(repoReviewUsersFilePath))
                File.Delete(repoReviewUsersFilePath);

            MemoryMappedStorageFile.Create(repoReviewUpgradeFilePath, REVIEW_TARGET_FILE_VERSION);
            MemoryMappedStorageFile.Create(repoReviewUsersFilePath, REVIEW_USERS_FILE_VERSION);

            try
            {
                // Only the source file uses the caller's multi-instance flag; the two new files
                // are mapped with false.
                StandardPerfMemoryMappedFile srcReviewFile = MemoryMappedStorageFile.BuildStandard(
                    repoReviewFilePath,
                    REVIEW_BASE_FILE_VERSION,
                    ReviewRow_Version1.StructSize,
                    bIsMultiInstance,
                    shareFolder);
                IMemoryMappedStorageFile dstReviewFile = MemoryMappedStorageFile.BuildStandard(
                    repoReviewUpgradeFilePath,
                    REVIEW_TARGET_FILE_VERSION,
                    ReviewRow_Version2.StructSize,
                    false,
                    shareFolder);
                IMemoryMappedStorageFile reviewUserFile = MemoryMappedStorageFile.BuildStandard(
                    repoReviewUsersFilePath,
                    REVIEW_USERS_FILE_VERSION,
                    ReviewUserRow_Version1.StructSize,
                    false,
                    shareFolder);

                UpgradeReviewFile(srcReviewFile, dstReviewFile, reviewUserFile);
            }
            catch (System.Exception e)
            {
                // The cleanup deletes both new files so that a later run can start from scratch,
                // and the rethrow passes the failure to the caller.
                mLog.ErrorFormat("Review upgrade for rep {0} failed. Error:{1}{2}{3}",
                    repId, e.Message, System.Environment.NewLine, e.StackTrace);
                if(File.Exists(repoReviewUpgradeFilePath))
                    File.Delete(repoReviewUpgradeFilePath);
                if(File.Exists(repoReviewUsersFilePath))
                    File.Delete(repoReviewUsersFilePath);
                throw;
            }
        }

        /// <summary>
        /// Maps the source for replacement, writes every converted row, then swaps the upgraded
        /// file in and keeps the old one with a ".v1" suffix. Any exception rolls the replacement
        /// back and is then rethrown.
        /// </summary>
        unsafe static void UpgradeReviewFile(
            StandardPerfMemoryMappedFile srcReviewFile,
            IMemoryMappedStorageFile dstReviewFile,
            IMemoryMappedStorageFile reviewUserFile)
        {
            long srcReviewsFileLen;

            byte* pSrcReviewImageStart = srcReviewFile.AcquireForReplace(out srcReviewsFileLen);
            try
            {
                //the last possible review on file is invalid, must not have been completely comitted
                long oldReviewCount = (srcReviewsFileLen - 10) / ReviewRow_Version1.StructSize;

                // Space is reserved for one destination row per source row. For example, a
                // 196-byte source gives (196-10)/62 = 3 reviews, which needs 3*56 = 168 review
                // bytes and at most 3*10 = 30 user bytes.
                long dstReviewFileLen = ReviewRow_Version2.StructSize * oldReviewCount;
                long reviewUserFileLen = ReviewUserRow_Version1.StructSize * oldReviewCount;
                long dstReviewLen;
                // The returned length is passed to UpgradeReviews as the starting offset for
                // writing in the mapped image.
                byte* pDstReviewImageStart = dstReviewFile.AcquireAppendPointer(dstReviewFileLen, out dstReviewLen);
                try
                {
                    int reviewUsersCount = 0;
                    long dstReviewUsersLen;
                    byte* pDstReviewUsersImageStart = reviewUserFile.AcquireAppendPointer(reviewUserFileLen, out dstReviewUsersLen);
                    try
                    {
                        UpgradeReviews(
                            pSrcReviewImageStart, srcReviewsFileLen,
                            pDstReviewImageStart, dstReviewLen,
                            pDstReviewUsersImageStart, dstReviewUsersLen,
                            out reviewUsersCount);
                    }
                    finally
                    {
                        // Only the bytes of the user rows actually written are kept. For example,
                        // 3 reviews of which 2 have an assignee keep 20 of the 30 reserved bytes.
                        reviewUserFile.ReleaseAppendPointer(reviewUsersCount * ReviewUserRow_Version1.StructSize);
                    }
                }
                finally
                {
                    // The full reserved length is released because every source row produces one
                    // destination row.
                    dstReviewFile.ReleaseAppendPointer(dstReviewFileLen);
                }

                // This runs only after both append pointers have been released. The old file is
                // kept with a ".v1" suffix.
                srcReviewFile.CommitForReplace(dstReviewFile.FilePath, ".v1");
            }
            catch
            {
                srcReviewFile.RollbackForReplace();
                throw;
            }
        }

        unsafe static void UpgradeReviews(
            byte* srcReviewsData, long srcReviewsLength,
            byte* dstReviewsData, long dstReviewsOffset,
            byte* reviewUsersData, long reviewUsersOffset,
            out int reviewUsersCount
            )
        {
            reviewUsersCount = 0;
            long destReviewUsersOffset = reviewUsersOffset;
            long destReviewsOffset = dstReviewsOffset;

            // Rows begin at byte 10 of the source image, matching the 10 bytes subtracted when the
            // rows are counted.
            for (long offset = 10;
                offset < srcReviewsLength;
                offset += ReviewRow_Version1.StructSize)
            {
                ReviewRow_Version1 srcReviewRow = *((ReviewRow_Version1*)(srcReviewsData + offset));
                // Each source row is copied by value, and its converted form is written straight
                // into the mapped destination.
                ReviewRow_Version2* dstReviewRow = (ReviewRow_Version2*)(dstReviewsData + destReviewsOffset);

                *dstReviewRow = ConvertToVersion1(ref srcReviewRow);

                destReviewsOffset += ReviewRow_Version2.StructSize;
                // An AssigneeId of -1 means there is no assignee and no user row. Any other value
                // becomes a Reviewer row that carries the review's own status.
                if (srcReviewRow.AssigneeId != -1)
                {
                    ReviewUserRow_Version1* reviewUserRow = (ReviewUserRow_Version1*)(reviewUsersData + destReviewUsersOffset);

                    *reviewUserRow = new ReviewUserRow_Version1(
                                 srcReviewRow.Id,
                                 srcReviewRow.AssigneeId,
                                 (byte)ReviewUserRow_Version1.UserType.Reviewer,
                                 srcReviewRow.Status);
                    destReviewUsersOffset += ReviewUserRow_Version1.StructSize;
                    reviewUsersCount++;
                }
            }
        }

        /// <summary>
        /// Keeps every shared field, drops NotUseRemovedFieldAclId and AssigneeId, and sets both
        /// lock flags to false.
        /// </summary>
        static ReviewRow_Version2 ConvertToVersion1(
            ref ReviewRow_Version1 review
            )
        {
            return new ReviewRow_Version2(
                review.Id,
                ReviewRow_Version1.GetGuid(ref review),
                review.OwnerId,
                review.Timestamp,
                review.ModifiedTimestamp,
                review.TitleOffset,
                review.TargetId,
                review.Status,
                review.TargetType,
                false,
                false);
        }

        /// <summary>
        /// Pack = 1 removes padding, so StructSize is the plain sum of the fields:
        /// 4+16+4+4+8+8+8+4+1+4+1 = 62.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct ReviewRow_Version1
        {
            public int Id;

            public fixed byte Guid[16];

            public int OwnerId;
            public int NotUseRemovedFieldAclId;

            public long Timestamp;
            public long ModifiedTimestamp;
            public long TitleOffset;

            public int TargetId;
            public byte Status;

            public int AssigneeId;
            public byte TargetType;

            public const int StructSize = 62;

            public ReviewRow_Version1(
                int id,
                byte[] guid,
                int ownerId,
                long timestamp,
                long modifiedTimestamp,
                long titleOffset,
                int targetId,
                byte status,
                int assigneeId,
                byte targetType
                )
            {
                Id = id;

                OwnerId = ownerId;
                NotUseRemovedFieldAclId = 0;

                Timestamp = timestamp;
                ModifiedTimestamp = modifiedTimestamp;
                TitleOffset = titleOffset;

                TargetId = targetId;
                Status = status;

                AssigneeId = assigneeId;
                TargetType = targetType;

                fixed (byte* g = Guid)
                {
                    // Copies guid.Length bytes into a 16-byte buffer, so the array passed in must
                    // be no longer than 16 bytes.
                    for (int i = 0; i < guid.Length; i++)
                        g[i] = guid[i];
                }
            }

            /// <summary>
            /// Copies the 16 fixed bytes into a new array, which can then be passed to the Version2
            /// constructor.
            /// </summary>
            public static byte[] GetGuid(
                ref ReviewRow_Version1 review
                )
            {
                byte[] ret = new byte[16];

                fixed (byte* g = review.Guid)
                {
                    for (int i = 0; i < ret.Length; i++)
                        ret[i] = g[i];
                }

                return ret;
            }
        }

        /// <summary>
        /// With Pack = 1 the fields add up to 4+16+4+8+8+8+4+1+1+1+1 = 56, which is the value of
        /// StructSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct ReviewRow_Version2
        {
            public int Id;

            public fixed byte Guid[16];

            public int OwnerId;

            public long Timestamp;
            public long ModifiedTimestamp;
            public long TitleOffset;

            public int TargetId;
            public byte Status;

            public byte TargetType;

            public bool LockedReviewers;
            public bool LockedDevelopers;
            public const int StructSize = 56;

            public ReviewRow_Version2(
                int id,
                byte[] guid,
                int ownerId,
                long timestamp,
                long modifiedTimestamp,
                long titleOffset,
                int targetId,
                byte status,
                byte targetType,
                bool lockedReviewers,
                bool lockedDevelopers
                )
            {
                Id = id;

                OwnerId = ownerId;

                Timestamp = timestamp;
                ModifiedTimestamp = modifiedTimestamp;
                TitleOffset = titleOffset;

                TargetId = targetId;
                Status = status;

                TargetType = targetType;

                LockedDevelopers = lockedDevelopers;
                LockedReviewers = lockedReviewers;

                fixed (byte* g = Guid)
                {
                    for (int i = 0; i < guid.Length; i++)
                        g[i] = guid[i];
                }
            }

            public static byte[] GetGuid(
                ref ReviewRow_Version2 review
                )
            {
                byte[] ret = new byte[16];

                fixed (byte* g = review.Guid)
                {
                    for (int i = 0; i < ret.Length; i++)
                        ret[i] = g[i];
                }

                return ret;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ReviewUserRow_Version1
        {
            /// <summary>
            /// Rows built by this upgrade only ever use Reviewer.
            /// </summary>
            public enum UserType : byte
            {
                Reviewer = 0,
                Developer,
                Guest
            }

            /// <summary>
            /// With Pack = 1 the size is 4+4+1+1 = 10.
            /// </summary>
            public const int StructSize = 10;

            public int ReviewId;
            public int UserId;
            public byte Type;
            public byte Status;

            public ReviewUserRow_Version1(int reviewId, int userId, byte type, byte status)
            {
                ReviewId = reviewId;
                UserId = userId;
                Type = type;
                Status = status;
            }
        }

        /// <summary>
        /// Upgrade reads files at the base version and creates the review file at the target
        /// version. The users file it creates gets its own version number.
        /// </summary>
        const int REVIEW_BASE_FILE_VERSION = 1;
        const int REVIEW_TARGET_FILE_VERSION = 2;

        const int REVIEW_USERS_FILE_VERSION = 1;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
