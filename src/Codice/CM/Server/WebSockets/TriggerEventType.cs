/*
 * Lists the kinds of trigger event, numbered zero to two.
 */
namespace Codice.CM.Server.WebSockets
{
    public enum TriggerEventType
    {
        NewChangesets = 0,
        BranchAttributeChanged = 1,
        CodeReviewChanged = 2
    }
}
