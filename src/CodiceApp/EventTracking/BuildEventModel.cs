/*
 * Creates event records filled with defaults and then sets the caller's name, type and extra info.
 * Each record gets a new GUID, the current UTC time, the assembly version as build number and the
 * value CurrentApplication holds at the moment of the call.
 */
using System;

using Codice.Utils;

namespace CodiceApp.EventTracking
{
    public static class BuildEventModel
    {
        public static EventModel FromUse(short eventName, short eventType, string extraInfo)
        {
            EventModel eventModel = BuildDefaultEvent();
            eventModel.Type = eventType;
            eventModel.Name = eventName;
            eventModel.ExtraInfo = extraInfo;
            return eventModel;
        }

        static EventModel BuildDefaultEvent()
        {
            EventModel eventModel = new EventModel();
            // Version 2 makes EventModelSerialization write the Application field.
            eventModel.Version = 2;
            eventModel.Guid = Guid.NewGuid();
            eventModel.Type = -1;
            eventModel.Name = -1;
            eventModel.Application = CurrentApplication;
            eventModel.ExtraInfo = null;
            eventModel.IsAchievement = false;
            eventModel.Timestamp = DateTime.UtcNow;
            eventModel.BuildNumber = ApplicationVersion.GetExecutingAssemblyVersionString();
            return eventModel;
        }

        public static short CurrentApplication = -1;
    }
}
