/*
 * Pairs a path with the error text reported for it, and UpdatePath lets the path change later
 * while the error stays fixed.
 */
namespace Codice.Client.BaseCommands
{
    public class ErrorMessage
    {
        public string Path { get { return mPath; } }
        public string Error { get { return mError; } }

        public ErrorMessage(string path, string error)
        {
            mPath = path;
            mError = error;
        }

        public void UpdatePath(string path)
        {
            mPath = path;
        }

        string mPath;
        string mError;
    }
}
