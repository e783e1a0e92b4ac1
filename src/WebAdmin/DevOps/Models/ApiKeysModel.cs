using System.Collections.Generic;

using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// The user keys and the connection keys listed on the API keys page.
    /// </summary>
    public class ApiKeysModel
    {
        public List<UserApiKey> UserApiKeys { get; set; }
        public List<ConnApiKey> ConnApiKeys { get; set; }
    }
}
