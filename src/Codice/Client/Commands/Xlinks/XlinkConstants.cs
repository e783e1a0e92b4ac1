/*
 * Keyword strings for xlink specs; the colon-suffixed forms are built from the base words when the
 * type is initialised.
 */
namespace Codice.Client.Commands.Xlinks
{
    public class XlinkConstants
    {
        public static string WRITABLE = "wxlink";
        public static string READONLY = "xlink";

        public static string WRITABLE_XLINK = WRITABLE + ":";
        public static string READONLY_XLINK = READONLY + ":";

        public static string RELATIVE_REPO = "relrepo";
        public static string RELATIVE_SERVER = "relserver";
    }
}
