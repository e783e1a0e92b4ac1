/*
 * Exposes four protocol name strings as public static fields. They are neither const nor readonly,
 * so any code can reassign them.
 */
namespace PlasticPipe
{
    public class PlasticProtocols
    {
        public static string TcpProtocol = "plastic";
        public static string SslProtocol = "ssl";
        public static string UdtProtocol = "udt";
        public static string SslUdtProtocol = "sudt";
    }
}
