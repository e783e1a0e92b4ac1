/*
 * Holds route path constants for server API endpoints, grouped by area.
 */
namespace Codice.CM.Server.Api
{
    internal static class ApiEndpoints
    {
        internal const string ObtainAmpAccess = "/api/apm";
        
        internal static class Event
        {
            internal const string PutEvents = "/api/event";
        }
    }
}
