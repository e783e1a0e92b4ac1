/*
 * One submodule entry: its path in the tree and its URL.
 */
namespace Codice.Foreign.Git.Submodules
{
    public class Submodule
    {
        public string Path;
        public string Url;
    }
}
