/*
 * Pairs an event name with its extra info text, as returned by the GetEvent callback of
 * TrackEvent.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public class EventWithExtraInfo
    {
        public readonly EventName EventName;
        public readonly string ExtraInfo;

        public EventWithExtraInfo(EventName eventName, string extraInfo)
        {
            this.EventName = eventName;
            this.ExtraInfo = extraInfo;
        }
    }
}
