/*
 * Returns the file data for a blob identifier string.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public interface IGitCachedDataPuller
    {
        GitFileData GetFile(string blob);
    }
}
