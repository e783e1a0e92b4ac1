/*
 * JSON-serializes values into session strings and back through generic Set and Get extensions on
 * ISession.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace WebAdmin.DevOps.Controllers
{
    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value)
        {
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static T Get<T>(this ISession session, string key)
        {
            string value = session.GetString(key);
            // A missing key yields default(T), which is null for classes, instead of throwing.
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }
    }
}
