/*
 * IsWkConfigDir returns false for every name, so no caller ever gets a match from it.
 */
namespace Codice.Client.Common
{
    class WkChecker
    {
        internal static bool IsWkConfigDir(string name)
        {
            return false;
        }
    }
}
