/*
 * Carries the organization name, server type and user that TrackEvent writes into each event's
 * extra info.
 */
namespace CodiceApp.EventTracking
{
    public class EventCloudOrganizationInfo
    {
        public string Name;
        public string ServerType;
        public string User;
    }
}
