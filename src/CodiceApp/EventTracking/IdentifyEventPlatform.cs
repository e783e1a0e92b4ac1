/*
 * Maps the running operating system to an EventPlatform, reporting any platform that is neither
 * Windows nor Mac as Linux.
 */
using Codice.Utils;

namespace CodiceApp.EventTracking
{
    public static class IdentifyEventPlatform
    {
        public static EventPlatform Get()
        {
            if (PlatformIdentifier.IsWindows())
                return EventPlatform.Windows;

            if (PlatformIdentifier.IsMac())
                return EventPlatform.Mac;

            return EventPlatform.Linux;
        }
    }
}
