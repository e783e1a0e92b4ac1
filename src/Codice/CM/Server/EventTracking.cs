/*
 * Turns event tracking on only for cloud servers and cloud-edition local servers; in every other
 * case it disables event storing and returns null. When enabled, it fills the static event
 * metadata (application, platform and server type) and falls back to the application folder when
 * no storage path is given. It then creates the events subfolder, points StoreEvent at the path,
 * and launches a scheduler that sends stored events through a REST API, returning that running
 * scheduler to the caller.
 */
using System.IO;

using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;
using Codice.CM.Server.Api;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public static class EventTracking
    {
        public static EventSenderScheduler Configure(
            bool isCloud,
            bool isCloudEditionLocalServer,
            string eventStoragePath)
        {
            if (!isCloud && !isCloudEditionLocalServer)
            {
                StoreEvent.Disable();
                mLog.Debug("Event tracking disabled.");
                return null;
            }

            mLog.Debug("Event tracking enabled.");

            BuildEventModel.CurrentApplication = Component.ServerApp;
            BuildEvent.CurrentPlatform = IdentifyEventPlatform.Get();
            BuildEvent.ServerType = GetServerType(isCloud, isCloudEditionLocalServer);

            if (string.IsNullOrEmpty(eventStoragePath))
                eventStoragePath = ApplicationLocation.GetAppPath();

            // The directory created is the storage path plus 'events', while StoreEvent and the
            // scheduler receive the storage path itself.
            EnsureDirectoryExists(Path.Combine(eventStoragePath, EVENT_DIRECTORY_NAME));

            StoreEvent.SetEventStoragePath(eventStoragePath);

            EventSenderScheduler result = new EventSenderScheduler(
                new RestApi(ApiUris.GetBaseUri(), string.Empty),
                new EventSender(),
                eventStoragePath,
                SchedulerInterval.Get(true));

            result.Launch();

            return result;
        }

        /// <summary>
        /// isCloud wins when both flags are set.
        /// </summary>
        static string GetServerType(bool isCloud, bool isCloudEditionLocalServer)
        {
            if (isCloud)
                return "cloud";

            if (isCloudEditionLocalServer)
                return "local";

            return ON_PREM_ALIAS;
        }

        static void EnsureDirectoryExists(string eventStorageDirectory)
        {
            if (Directory.Exists(eventStorageDirectory))
                return;

            Directory.CreateDirectory(eventStorageDirectory);
        }

        static readonly ILog mLog = LogManager.GetLogger("EventTracking");
        const string EVENT_DIRECTORY_NAME = "events";
        const string ON_PREM_ALIAS = "onprem";
    }
}
