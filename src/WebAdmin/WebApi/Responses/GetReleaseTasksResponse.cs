/*
 * Response listing a release's integrated tasks as strings.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Responses
{
    public class GetReleaseTasksResponse
    {
        public List<string> IntegratedTasks { get; set; }
    }
}
