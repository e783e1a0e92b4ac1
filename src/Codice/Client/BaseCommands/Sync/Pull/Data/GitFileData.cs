/*
 * Path of a temporary file holding a git blob, and that file's size.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public class GitFileData
    {
        public string Path;
        public long Size;
    }
}
