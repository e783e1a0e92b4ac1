/*
 * Lists web socket message actions, numbered zero to four, with None as zero.
 */
namespace Codice.CM.Server.WebSockets
{
    public enum MessageActionType
    {
        None                  = 0,
        Login                 = 1,
        Register              = 2,
        Response              = 3,
        Error                 = 4
    }
}
