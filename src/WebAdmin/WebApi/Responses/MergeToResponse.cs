/*
 * Result of a merge: a Status written by enum name, a message, and the changeset number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Responses
{
    public class MergeToResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public MergeToResultStatus Status { get; set; }
        public string Message { get; set; }
        public int ChangesetNumber { get; set; }
    }
}
