/*
 * Holds the server's answer to an event upload. Only the integer code is part of the JSON; Error
 * casts it to ErrorCode, and any code other than 0, named or not, counts as a failure in
 * EventSender.
 */
using Newtonsoft.Json;

namespace CodiceApp.EventTracking
{
    public class RegisterEventsResponse
    {
        public enum ErrorCode
        {
            Ok = 0,
            ClientError = 1,
            InvalidSessionToken = 2,
            ApiError = 3
        };

        [JsonIgnore]
        public ErrorCode Error
        {
            get
            {
                return (ErrorCode)ErrorCodeValue;
            }
        }

        public int ErrorCodeValue { get; set; }
        public string Message { get; set; }
        public int RegisteredEvents { get; set; }
        public int DiscardedEvents { get; set; }
        public int RegisteredAchievements { get; set; }
        public int DiscardedAchievements { get; set; }
        public int FailedEvents { get; set; }
    }
}
