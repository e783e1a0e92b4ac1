/*
 * Holds a fixed port number, 7178, as an internal constant.
 */
namespace WebAdmin
{
    static class WebAdminPort
    {
        internal const int Port = 7178;
    }
}
