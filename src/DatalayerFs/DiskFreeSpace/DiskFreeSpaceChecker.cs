/*
 * Returns the bytes free for the current user on the drive that DriveInfo resolves from dirPath.
 */
using System.IO;

namespace DatalayerFs.DiskFreeSpace
{
    internal static class DiskFreeSpaceChecker
    {
        internal static ulong GetDiskFreeSpace(string dirPath)
        {
            DriveInfo driveInfo = new DriveInfo(dirPath);
            return (ulong)driveInfo.AvailableFreeSpace;
        }
    }
}
