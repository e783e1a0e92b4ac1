/*
 * JSON result of a usage calculation over several organizations, keyed by organization name, with
 * per-user and organization-wide figures nested inside. Each OrganizationUsage holds a list of
 * users, each with network traffic and operation counts, plus one block of size, traffic, object
 * counts and operation counts for the whole organization. NetworkTraffic and OperationsCount are
 * shared by the user and organization levels, so their JSON shapes match at both. An Error block
 * travels alongside the results.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class CalculateOrganizationsUsageResponse
    {
        public class OrganizationUsage
        {
            /// <summary>
            /// Usage attributed to one user, identified by email.
            /// </summary>
            public class UserInfo
            {
                [JsonProperty("email")]
                public string Email { get; set; }

                [JsonProperty("network")]
                public NetworkTraffic Network { get; set; }

                [JsonProperty("operationsCount")]
                public OperationsCount OperationsCount { get; set; }
            }

            public class OrganizationUsageInfo
            {
                [JsonProperty("size")]
                public OrganizationSize Size { get; set; }

                [JsonProperty("network")]
                public NetworkTraffic Network { get; set; }

                [JsonProperty("objectsCount")]
                public ObjectsCount ObjectsCount { get; set; }

                [JsonProperty("operationsCount")]
                public OperationsCount OperationsCount { get; set; }
            }

            /// <summary>
            /// Inbound and outbound traffic as 64-bit unsigned values, so they cannot be negative.
            /// </summary>
            public class NetworkTraffic
            {
                [JsonProperty("inbound")]
                public ulong Inbound { get; set; }

                [JsonProperty("outbound")]
                public ulong Outbound { get; set; }
            }

            /// <summary>
            /// Metadata and data sizes kept apart as separate 64-bit unsigned values.
            /// </summary>
            public class OrganizationSize
            {
                [JsonProperty("metadata")]
                public ulong Metadata { get; set; }

                [JsonProperty("data")]
                public ulong Data { get; set; }
            }

            /// <summary>
            /// Object counts as 32-bit unsigned integers, each capped at about 4.29 billion.
            /// </summary>
            public class ObjectsCount
            {
                [JsonProperty("branches")]
                public uint Branches { get; set; }

                [JsonProperty("changesets")]
                public uint Changesets { get; set; }

                [JsonProperty("revisions")]
                public uint Revisions { get; set; }

                [JsonProperty("filesOver100Mb")]
                public uint FilesOver100Mb { get; set; }
            }

            public class OperationsCount
            {
                [JsonProperty("pull")]
                public uint Pull { get; set; }

                [JsonProperty("push")]
                public uint Push { get; set; }

                [JsonProperty("checkin")]
                public uint Checkin { get; set; }

                [JsonProperty("diff")]
                public uint Diff { get; set; }

                [JsonProperty("merge")]
                public uint Merge { get; set; }

                [JsonProperty("branchExplorer")]
                public uint BranchExplorer { get; set; }

                [JsonProperty("deleteChangeset")]
                public uint DeleteChangeset { get; set; }
            }

            [JsonProperty("organizationName")]
            public string OrganizationName { get; set; }

            [JsonProperty("usersInfo")]
            public List<UserInfo> UsersInfo { get; set; }

            [JsonProperty("organizationInfo")]
            public OrganizationUsageInfo OrganizationInfo { get; set; }
        }

        /// <summary>
        /// Serialized as a JSON object whose property names are the dictionary's string keys.
        /// </summary>
        [JsonProperty("organizationUsages")]
        public Dictionary<string, OrganizationUsage> OrganizationUsages { get; set; }

        /// <summary>
        /// Uses the same error shape as ErrorResponse, so errors can be read the same way here.
        /// </summary>
        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
