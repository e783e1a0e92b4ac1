/*
 * Request to set an attribute's value on a named target. TargetType is read and written as an enum
 * name, and all three fields are required.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json.Converters;
using Newtonsoft.Json;


namespace WebAdmin.WebApi.Requests
{
    public class ChangeAttributeRequest
    {
        [Required]
        public string TargetName { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [Required]
        public AttributeTargetType TargetType { get; set; }

        [Required]
        public string Value { get; set; }
    }
}
