/*
 * Records an event in the background once cloud organization details are known. Async queues both
 * callbacks on PlasticThreadPool; DoTrackEvent then calls them on the pool thread, prefixes the
 * event's extra info with the server, organization and user, and stores the result synchronously
 * through StoreEvent. Any exception is logged and the event is dropped.
 */
using System;

using Codice.Client.Common.Threading;
using Codice.LogWrapper;

namespace CodiceApp.EventTracking.Plastic
{
    public static class TrackEvent
    {
        /// <summary>
        /// Inside this class Func refers to this delegate, not System.Func.
        /// </summary>
        public delegate T Func<T>();

        public static void Async(
            Func<EventCloudOrganizationInfo> GetCloudOrganization,
            Func<EventWithExtraInfo> GetEvent)
        {
            if (StoreEvent.IsDisabled)
                return;

            if (GetCloudOrganization == null || GetEvent == null)
                return;

            PlasticThreadPool.Run(DoTrackEvent,
                new EventState(GetCloudOrganization, GetEvent));
        }

        static void DoTrackEvent(object state)
        {
            try
            {
                EventState eventState = (EventState)state;

                EventCloudOrganizationInfo cloudInfo = eventState.GetCloudOrganization.Invoke();

                // Without an organization name no event is stored and GetEvent is never called.
                if (cloudInfo == null || string.IsNullOrEmpty(cloudInfo.Name))
                    return;

                EventWithExtraInfo eventWithExtraInfo = eventState.GetEvent.Invoke();

                string extraInfo = string.Format(
                    "server={0}:organization={1}:user={2}:{3}",
                    cloudInfo.ServerType,
                    cloudInfo.Name,
                    cloudInfo.User,
                    eventWithExtraInfo.ExtraInfo);

                // Sync is used because this code already runs on a pool thread.
                StoreEvent.Sync(
                    BuildEvent.FromUse(eventWithExtraInfo.EventName, extraInfo));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Event tracking failed: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        class EventState
        {
            internal readonly Func<EventCloudOrganizationInfo> GetCloudOrganization;
            internal readonly Func<EventWithExtraInfo> GetEvent;

            internal EventState(
                Func<EventCloudOrganizationInfo> cloudOrganization,
                Func<EventWithExtraInfo> eventWithExtraInfo)
            {
                GetCloudOrganization = cloudOrganization;
                GetEvent = eventWithExtraInfo;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("TrackEvent");
    }
}
