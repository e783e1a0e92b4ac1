/*
 * Fetches an organization's users and groups from the cloud service as JSON and returns them as
 * OrganizationMembers. Build parses the security configuration into a token and a base URI. Get
 * then sends a GET request that carries the token in a custom header and deserializes the reply.
 * Any failure is logged and returned as a shared empty result instead of an exception, so callers
 * cannot tell an empty organization from an unreachable service.
 */
using System;
using System.IO;
using System.Net;

using Codice.LogWrapper;

using Newtonsoft.Json;
using Codice.CM.Common;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Codice.Utils;
using static Codice.CM.Server.CloudProvider.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    /// <summary>
    /// JSON shape of a member list: users with an email and a hashed password, and named groups.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class OrganizationMembers
    {
        public class UserInfo
        {
            [JsonProperty("email")]
            public string Email { get; set; }
            [JsonProperty("hashedPassword")]
            public string HashedPassword { get; set; }
        }

        /// <summary>
        /// Users and Groups hold names, not UserInfo or GroupInfo objects, so they have to be
        /// matched by value against the top-level lists.
        /// </summary>
        public class GroupInfo
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("users")]
            public List<string> Users { get; set; }
            [JsonProperty("groups")]
            public List<string> Groups { get; set; }
        }

        [JsonProperty("users")]
        public List<UserInfo> Users { get; set; }
        [JsonProperty("groups")]
        public List<GroupInfo> Groups { get; set; }
    }

    internal class OrganizationMembersClient : IOrganizationMembers
    {
        internal static OrganizationMembersClient Build(
            string securityConfig)
        {
            CloudSecurityInfo info = CloudSecurityInfo.Parse(securityConfig);
            return new OrganizationMembersClient(
                info.Token,
                info.Uri);
        }

        OrganizationMembersClient(
            string token,
            Uri baseUri)
        {
            mToken = token;
            mBaseUri = baseUri;
        }

        OrganizationMembers IOrganizationMembers.Get(
            string organization)
        {
            WebRequest webRequest = BuildRequest(organization);

            try
            {
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        return JsonConvert.DeserializeObject<OrganizationMembers>(
                            reader.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                string error = string.Format(
                    "Unable to retrieve the members of organization '{0}': {1}",
                    organization, ex.Message);

                // Only web failures add their status, such as a timeout or a protocol error, to
                // the logged message.
                WebException wEx = ex as WebException;
                if (wEx != null)
                    error += string.Format(" ({0})", wEx.Status);

                mLog.Error(error);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                // The same Empty instance is returned on every failure, so its lists are shared by
                // all callers.
                return Empty;
            }
        }

        WebRequest BuildRequest(string organization)
        {
            // RELATIVE_PATH starts with "/", so it replaces any path in the base URI. A base with
            // path /x/ and organization acme give /api/cloud/organizations/acme/members on the
            // same host.
            WebRequest result = HttpWebRequest.Create(new Uri(
                mBaseUri, string.Format(RELATIVE_PATH, organization)));

            // The token is sent in a custom header rather than in an Authorization header.
            result.Headers.Add(HEADER_NAME, mToken);
            ((HttpWebRequest)result).Accept = "application/json";

            result.Method = "GET";

            return result;
        }

        string mToken;
        Uri mBaseUri;

        const string RELATIVE_PATH = "/api/cloud/organizations/{0}/members";
        const string HEADER_NAME = "PlasticSCM-Cloud-Key";

        static readonly OrganizationMembers Empty = new OrganizationMembers
        {
            Users = new List<OrganizationMembers.UserInfo>(),
            Groups = new List<OrganizationMembers.GroupInfo>()
        };
        static readonly ILog mLog = LogManager.GetLogger("OrganizationMembersClient");
    }
}
