/*
 * Lists the kinds of web socket client, numbered zero to three.
 */
namespace Codice.CM.Server.WebSockets
{
    public enum ClientType
    {
        Trigger = 0,
        NotifierPlug = 1,
        IssueTrackerPlug = 2,
        CIPlug = 3
    }
}
