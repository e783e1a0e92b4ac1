/*
 * Request to launch a plan on an object spec, with a comment and string-to-string properties.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Responses
{
    public class LaunchPlanRequest
    {
        public string ObjectSpec { get; set; }
        public string Comment { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }
}
