/*
 * Uploads stored event files through IRestApi and deletes each file the server accepts. The first
 * Run on an instance sends every events file matching the storage pattern; later runs send only
 * the current process's file. A file that cannot be opened, or that the server answers with a
 * non-Ok code, stays on disk for a later run.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public class EventSender
    {
        public interface IRestApi
        {
            RegisterEventsResponse PutEvents(Stream stream);
        }

        public void Run(IRestApi restApi, string eventStoragePath)
        {
            if (mIsFirstSend)
            {
                SendAllEvents(restApi, eventStoragePath);
                mIsFirstSend = false;
                return;
            }

            SendEvents(restApi, eventStoragePath);
        }

        private static void SendAllEvents(IRestApi restApi, string eventStoragePath)
        {
            foreach (string eventFile in
                EventStorage.GetEventsFilePathList(eventStoragePath))
            {
                DoSendEvents(restApi, eventFile);
            }
        }

        private static void SendEvents(IRestApi restApi, string eventStoragePath)
        {
            DoSendEvents(restApi, EventStorage.GetEventsFilePath(eventStoragePath));
        }

        private static void DoSendEvents(IRestApi restApi, string eventsFilePath)
        {
            // Checking first keeps GetFileStream, which opens with OpenOrCreate, from creating an
            // empty file.
            if (!File.Exists(eventsFilePath))
                return;

            try
            {
                using (FileStream storageStream = EventStorage.GetFileStream(
                    eventsFilePath, FileAccess.ReadWrite, READER_MAX_RETRIES))
                {
                    RegisterEventsResponse response = restApi.PutEvents(storageStream);

                    if (response.Error != RegisterEventsResponse.ErrorCode.Ok)
                        return;

                    // The file is deleted while its stream is still open, which works because
                    // GetFileStream opens it with FileShare.Delete.
                    File.Delete(eventsFilePath);
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("The events for '{0}' cannot be read. Error:{1}", 
                    eventsFilePath, ex.Message);
            }
        }

        bool mIsFirstSend = true;

        const int READER_MAX_RETRIES = 3;

        static readonly ILog mLog = LogManager.GetLogger("EventSender");
    }
}
