/*
 * Builds a type 3 event whose extra info is prefixed with product, platform and, when ServerType
 * is set, server, all joined by colons; for platform Windows, no server and extra info x the text
 * is product=cloudedition:platform=Windows:x.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public static class BuildEvent
    {
        public static EventModel FromUse(EventName eventName, string extraInfo)
        {
            string fullExtraInfo = GetStaticExtraInfo() + ":" + extraInfo;

            return BuildEventModel.FromUse(
                (short)eventName, 3, fullExtraInfo);
        }

        static string GetStaticExtraInfo()
        {
            string product = "product=cloudedition:platform=" + CurrentPlatform.ToString();

            if (string.IsNullOrEmpty(ServerType))
                return product;

            return product + ":server=" + ServerType;
        }

        public static volatile EventPlatform CurrentPlatform;
        public static volatile string ServerType;
    }
}
