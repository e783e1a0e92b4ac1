namespace Codice.CM.Server
{
    /// <summary>
    /// The application ids that event records carry (EventModel.Application).
    /// </summary>
    internal static class Component
    {
        internal const short ServerApp = 1;
    }
}
