/*
 * Request holding a release name, a comment and a list of task numbers, none of them validated.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Requests
{
    public class CreateReleaseRequest
    {
        public string ReleaseName { get; set; }

        public string ReleaseComment { get; set; }

        public List<string> TaskNumbers { get; set; }
    }
}
