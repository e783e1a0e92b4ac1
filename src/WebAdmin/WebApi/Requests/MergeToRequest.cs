using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Requests
{
    /// <summary>
    /// Body of a merge-to: what to merge (by its kind and spec) into which branch, and how.
    /// </summary>
    public class MergeToRequest
    {
        [Required]
        public string Source { get; set; }

        /// <summary>
        /// The source type is sent and read as the enum member name rather than a number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MergeToSourceType SourceType { get; set; }

        [Required]
        public string Destination { get; set; }

        public string Comment { get; set; }

        public bool CreateShelve { get; set; }

        public bool EnsureNoDstChanges { get; set; }

        public bool SkipMergeRulesCheckCreatingShelve { get; set; }
    }
}
