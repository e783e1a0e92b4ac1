/*
 * Appends events to the current process's events file, either on the calling thread or queued to
 * PlasticThreadPool. Disable stops Async and is reported through IsDisabled, which TrackEvent
 * checks, while Sync does not check it. Failures are logged and the event is lost.
 */
using System;
using System.IO;

using Codice.Client.Common.Threading;
using Codice.LogWrapper;
using Codice.Utils;

namespace CodiceApp.EventTracking
{
    public static class StoreEvent
    {
        public static bool IsDisabled { get { return mbIsDisabled; } }

        public static void Async(EventModel eventToSave)
        {
            if (mbIsDisabled)
                return;

            PlasticThreadPool.Run(SaveEvent, eventToSave);
        }

        public static void Sync(EventModel eventToSave)
        {
            SaveEvent(eventToSave);
        }

        public static void SetEventStoragePath(string eventStoragePath)
        {
            mEventStoragePath = eventStoragePath;
        }

        public static void Disable()
        {
            mbIsDisabled = true;
        }

        static void SaveEvent(object state)
        {
            EventModel eventToSave = (EventModel)state;

            string eventsFilePath = EventStorage.GetEventsFilePath(
                mEventStoragePath ?? ApplicationLocation.GetAppPath());

            try
            {
                // The write is tried up to 10 times, waiting at most 9 * 20 = 180 ms between
                // attempts.
                using (FileStream storageStream = EventStorage.GetFileStream(
                    eventsFilePath, FileAccess.Write, WRITER_MAX_RETRIES))
                {
                    using (BinaryWriter writer = new BinaryWriter(storageStream))
                    {
                        // OpenOrCreate leaves the position at the start, so seeking to the end
                        // appends rather than overwriting earlier records.
                        writer.Seek(0, SeekOrigin.End);
                        EventModelSerialization.Serialize(eventToSave, writer);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("The events for '{0}' cannot be saved. Error:{1}",
                    eventsFilePath, ex.Message);
            }
        }

        static bool mbIsDisabled = false;
        static string mEventStoragePath;
        const int WRITER_MAX_RETRIES = 10;

        static readonly ILog mLog = LogManager.GetLogger("StoreEvent");
    }
}
