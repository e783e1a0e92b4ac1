/*
 * Request carrying a message and a list of recipient strings.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Requests
{
    public class NotifyMessageRequest
    {
        public string Message { get; set; }

        public List<string> Recipients { get; set; }
    }
}
