/*
 * Maps between Git node modes and Plastic item protection values. GetFsProtection returns a fixed
 * protection constant for each listed mode and -1 for any other mode. GetForeignModeForRegularFile
 * goes the other way for regular files only. It checks group-writable before executable, so a
 * protection with both bits maps to the group-writable mode, and anything else maps to
 * non-executable.
 */
using Codice.Client.BaseCommands.Import;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class GitFsProtectionConverter
    {
        internal static int GetFsProtection(Foreign.TreeForeignNode.Mode mode)
        {
            switch (mode)
            {
                case Foreign.TreeForeignNode.Mode.Symlink:
                    return 40960;
                case Foreign.TreeForeignNode.Mode.ExecutableFile:
                    return 33133;
                case Foreign.TreeForeignNode.Mode.NonExecutableFile:
                    return 33060;
                case Foreign.TreeForeignNode.Mode.NonExecutableGroupWritableFile:
                    return 33204;
                case Foreign.TreeForeignNode.Mode.Link:
                    return 57344;
                default:
                    return -1;
            }
        }

        internal static Foreign.TreeForeignNode.Mode GetForeignModeForRegularFile(
            int itemFsProtection)
        {
            if (FSProtectionConverter.IsGroupWritable(itemFsProtection))
                return Foreign.TreeForeignNode.Mode.NonExecutableGroupWritableFile;

            if (FSProtectionConverter.IsExecutable(itemFsProtection))
                return Foreign.TreeForeignNode.Mode.ExecutableFile;

            return Foreign.TreeForeignNode.Mode.NonExecutableFile;
        }
    }
}
